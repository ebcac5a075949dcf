/*
 * Runs the game's menu screens: main menu, options, help, upgrade shop, pause, game over, a quit
 * confirmation and a trial-mode purchase overlay. The constructor loads textures and fonts, builds
 * the button lists and wires each button's Click event to a handler that changes screen flags,
 * toggles settings or spends stars. Update reads the gamepad each frame, moves the shared
 * currentMenuItem index with a repeat delay and, in the screen whose flag wins an else-if chain,
 * wraps that index and calls setClick on the chosen button. Draw renders the screen picked by the
 * same flags and highlights the entry at currentMenuItem. endGame and startNewGame are the public
 * entry points that move the game between play and the menus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

/// <summary>
/// Handles all UI.
/// </summary>

namespace PigsCantFly
{
    /// <summary>
    /// One instance holds all menu state and reads and writes shared game state through the static
    /// Game1.game, so it can only be built after that instance and its content manager exist.
    /// </summary>
    public class UISystem
    {
        public UISystem()
        {
            // Field initialisers run before this body, so currentMessage already exists here; it
            // is left holding a single placeholder entry.
            currentMessage.Clear();
            currentMessage.Add("No message\ncurrently.");

            // Every asset is loaded through Game1.game.Content, so construction fails if the
            // static game instance or its content root is not ready.
            window = Game1.game.Content.Load<Texture2D>("blueWindow");
            logo = Game1.game.Content.Load<Texture2D>("logo");
            pigMudTexture = Game1.game.Content.Load<Texture2D>("pigMud");
            pausedTexture = Game1.game.Content.Load<Texture2D>("paused");
            gameOverTexture = Game1.game.Content.Load<Texture2D>("gameover");
            buyConfirm = Game1.game.Content.Load<Texture2D>("buyConfirm");
            arrowUp = Game1.game.Content.Load<Texture2D>("arrowUp");
            arrowDown = Game1.game.Content.Load<Texture2D>("arrowDown");
            purchased = Game1.game.Content.Load<Texture2D>("purchased");

            smallFont = Game1.game.Content.Load<SpriteFont>("folkFont_36");
            font = Game1.game.Content.Load<SpriteFont>("folkFont_large");
            clickedFont = Game1.game.Content.Load<SpriteFont>("folkFont_large_bright");

            // Centres the window texture on the point (640, 360), the middle of the 1280x720 area
            // the trial overlay covers; a texture 600 pixels wide and 400 high would land at (340,
            // 160).
            windowPos = new Vector2(640 - window.Width/2, 360 - window.Height/2);
            // The logo is centred horizontally on x 640, with its vertical middle at y 100.
            logoPos = new Vector2(640 - logo.Width / 2, 100 - logo.Height / 2);

            TextButton mainButton1 = new TextButton("Play Game",new Vector2(640, 230), font);
            TextButton mainButton2 = new TextButton("Buy Upgrades", new Vector2(640, 290), font);
            TextButton mainButton3 = new TextButton("Options", new Vector2(640, 350), font);
            TextButton mainButton4 = new TextButton("Help", new Vector2(640, 410), font);
            TextButton mainButton5 = new TextButton("Buy Game!", new Vector2(640, 470), font);
            TextButton mainButton6 = new TextButton("Quit to Dash", new Vector2(640, 530), font);
            mainMenuButtons.Add(mainButton1);
            mainMenuButtons.Add(mainButton2);
            mainMenuButtons.Add(mainButton3);
            mainMenuButtons.Add(mainButton4);
            // The buy entry is listed only in trial mode, where it is the second-last entry; Draw
            // relies on that position to remove it once the game is bought.
            if (Guide.IsTrialMode)
            {
                mainMenuButtons.Add(mainButton5);
            }
            mainMenuButtons.Add(mainButton6);


            // These handlers are attached before the shared click-sound handler added in the loops
            // below; multicast events run handlers in subscription order, so each action runs
            // first and the sound follows.
            mainButton5.Click += new TextButtonClicked(buy_Click);
            mainButton1.Click += new TextButtonClicked(play_Click);
            mainButton2.Click += new TextButtonClicked(upgrade_Click);
            mainButton3.Click += new TextButtonClicked(options_Click);
            mainButton4.Click += new TextButtonClicked(help_Click);
            mainButton6.Click += new TextButtonClicked(exit_Click);

            // The labels show the settings as they are at construction; sfx_Click and music_Click
            // rewrite them on each toggle.
            TextButton optionsButton1 = new TextButton(Game1.game.musicOn ? "Music On" : "Music Off", new Vector2(640, 270), font);
            TextButton optionsButton2 = new TextButton(Game1.game.sfxOn ? "Sounds On" : "Sounds Off", new Vector2(640, 330), font);
            TextButton optionsButton3 = new TextButton("Back", new Vector2(640, 410), font);
            optionsButtons.Add(optionsButton1);
            optionsButtons.Add(optionsButton2);
            optionsButtons.Add(optionsButton3);

            optionsButton1.Click += new TextButtonClicked(music_Click);
            optionsButton2.Click += new TextButtonClicked(sfx_Click);
            optionsButton3.Click += new TextButtonClicked(optionsBack_Click);


            TextButton pausedButton1 = new TextButton("Return to Game", new Vector2(640, 400), font);
            TextButton pausedButton2 = new TextButton("End Game", new Vector2(640, 460), font);
            pausedButtons.Add(pausedButton1);
            pausedButtons.Add(pausedButton2);

            pausedButton1.Click += new TextButtonClicked(unpause_Click);
            pausedButton2.Click += new TextButtonClicked(quitPause_Click);

            TextButton gameoverButton1 = new TextButton("Play Again", new Vector2(640, 410), font);
            TextButton gameoverButton2 = new TextButton("Return to Main Menu", new Vector2(640, 470), font);
            gameoverButtons.Add(gameoverButton1);
            gameoverButtons.Add(gameoverButton2);

            gameoverButton1.Click += new TextButtonClicked(playagain_Click);
            gameoverButton2.Click += new TextButtonClicked(gameoverBack_Click);

            TextButton helpButton1 = new TextButton("Back", new Vector2(640, 520), font);
            helpButtons.Add(helpButton1);

            helpButton1.Click += new TextButtonClicked(helpBack_Click);


            // This button is kept outside the lists that Update cycles through; on the shop screen
            // B is read directly instead.
            upgradeBack = new TextButton("Press B to Go Back", new Vector2(640, 600), font);
            upgradeBack.Click += new TextButtonClicked(upgradeBack_Click);

            // Lays out the nine upgrade buttons as a 3x3 grid, one row per upgrade line, moving
            // xPos right by columnSpacing and rewinding it two columns at each new row: columns
            // land at x 305, 530 and 755, and rows at y 160, 300 and 440.
            float xPos, columnSpacing;
            float yPos, rowSpacing;

            xPos = 305;
            yPos = 160;
            columnSpacing = 225;
            rowSpacing = 140;

            // The third argument is the star price, which the purchase handlers read back as
            // item.stars.
            UpgradeButton upgrade1 = new UpgradeButton("boost1", new Vector2(xPos, yPos), 300, smallFont);
            xPos += columnSpacing;
            UpgradeButton upgrade2 = new UpgradeButton("boost2", new Vector2(xPos, yPos), 1000, smallFont);
            xPos += columnSpacing;
            UpgradeButton upgrade3 = new UpgradeButton("boost3", new Vector2(xPos, yPos), 2500, smallFont);

            yPos += rowSpacing;
            // Rewinds from 755 back to 305 for the first column of the next row.
            xPos -= (columnSpacing * 2);
            UpgradeButton upgrade4 = new UpgradeButton("glide1", new Vector2(xPos, yPos), 250, smallFont);
            xPos += columnSpacing;
            UpgradeButton upgrade5 = new UpgradeButton("glide2", new Vector2(xPos, yPos), 720, smallFont);
            xPos += columnSpacing;
            UpgradeButton upgrade6 = new UpgradeButton("glide3", new Vector2(xPos, yPos), 2000, smallFont);

            yPos += rowSpacing;
            xPos -= (columnSpacing * 2);
            UpgradeButton upgrade7 = new UpgradeButton("magnet1", new Vector2(xPos, yPos), 400, smallFont);
            xPos += columnSpacing;
            UpgradeButton upgrade8 = new UpgradeButton("magnet2", new Vector2(xPos, yPos), 1200, smallFont);
            xPos += columnSpacing;
            UpgradeButton upgrade9 = new UpgradeButton("magnet3", new Vector2(xPos, yPos), 3000, smallFont);




            // Order matters here: list index i is grid row i / 3 and column i % 3, as Update's
            // steps of plus or minus 3 assume. It must also match the Unlockables.unlocked slot
            // each purchase handler writes, from boost1 at 0 to magnet3 at 8.
            upgradeButtons.Add(upgrade1);
            upgradeButtons.Add(upgrade2);
            upgradeButtons.Add(upgrade3);
            upgradeButtons.Add(upgrade4);
            upgradeButtons.Add(upgrade5);
            upgradeButtons.Add(upgrade6);
            upgradeButtons.Add(upgrade7);
            upgradeButtons.Add(upgrade8);
            upgradeButtons.Add(upgrade9);

            upgrade1.Click += new UpgradeButtonClicked(boost1_Click);
            upgrade2.Click += new UpgradeButtonClicked(boost2_Click);
            upgrade3.Click += new UpgradeButtonClicked(boost3_Click);
            upgrade4.Click += new UpgradeButtonClicked(glide1_Click);
            upgrade5.Click += new UpgradeButtonClicked(glide2_Click);
            upgrade6.Click += new UpgradeButtonClicked(glide3_Click);
            upgrade7.Click += new UpgradeButtonClicked(magnet1_Click);
            upgrade8.Click += new UpgradeButtonClicked(magnet2_Click);
            upgrade9.Click += new UpgradeButtonClicked(magnet3_Click);
            

            // Restores bought upgrades from Unlockables.unlocked, which therefore needs at least
            // nine entries; a false entry leaves the button's default purchased value untouched.
            for (int i = 0; i < upgradeButtons.Count; i++)
            {
                if (Unlockables.unlocked[i])
                {
                    upgradeButtons[i].purchased = true;
                }
            }

            // Adds the click sound to every main, options, game-over and pause button; help and
            // upgrade buttons are not included, and the upgrade handlers play their own sounds.
            for (int i = 0; i < mainMenuButtons.Count; i++)
            {
                mainMenuButtons[i].Click += new TextButtonClicked(UISystem_Click);
            }

            for (int i = 0; i < optionsButtons.Count; i++)
            {
                optionsButtons[i].Click += new TextButtonClicked(UISystem_Click);
            }

            for (int i = 0; i < gameoverButtons.Count; i++)
            {
                gameoverButtons[i].Click += new TextButtonClicked(UISystem_Click);
            }

            for (int i = 0; i < pausedButtons.Count; i++)
            {
                pausedButtons[i].Click += new TextButtonClicked(UISystem_Click);
            }


            rasterizeScissor.ScissorTestEnable = true;

            // helpText starts out null, and C# concatenation treats null as empty, so the text
            // begins with the leading newline.
            helpText += "\nHold A to Dive.\n";
            helpText += "Tap Right Shoulder to fly a lil farther.\n";
            helpText += "Land smoothly for boost and score\n";
            helpText += "multiplier increase.\n";
            helpText += "Gather stars to buy upgrades.\n";
            helpText += "Fly high to go *SQUUEEEE*!\n";
            helpText += "Stay in the air to prolong the night!";
        }
       

        Texture2D window;
        Texture2D logo;
        Texture2D pigMudTexture, pausedTexture, gameOverTexture, arrowUp, arrowDown, purchased, buyConfirm;

        /// <summary>
        /// inMainMenu stays true while options, help, the shop or the quit prompt is open; those
        /// flags are tested earlier in Update's and Draw's else-if chains, so they take precedence,
        /// and clearing them falls back to the main menu.
        /// </summary>
        public bool inMainMenu = true;
        public bool inPaused = false;
        public bool inGameOver = false;

        SpriteFont font, clickedFont, smallFont;
        /// <summary>
        /// Single selection index shared by every screen; each screen switch resets it to 0, and
        /// Update wraps it into the active list's range before using it as an index.
        /// </summary>
        int currentMenuItem = 0;

        RasterizerState rasterizeScissor = new RasterizerState();

        bool inUpgrade = false;
        bool inOptions = false;
        bool inHelp = false;
        bool inExit = false;

        Vector2 offsetVelocity = Vector2.Zero;
        float upgradeOffset = 0;

        TextButton upgradeBack;
        TextButton messageBack;

        List<TextButton> mainMenuButtons = new List<TextButton>();
        List<TextButton> optionsButtons = new List<TextButton>();
        List<TextButton> pausedButtons = new List<TextButton>();
        List<TextButton> gameoverButtons = new List<TextButton>();
        List<TextButton> freeGameButtons = new List<TextButton>();
        List<TextButton> helpButtons = new List<TextButton>();
        List<UpgradeButton> upgradeButtons = new List<UpgradeButton>();

        public List<string> currentMessage = new List<string>();

        Vector2 windowPos, logoPos;

        String helpText;

        /// <summary>
        /// Opens the quit confirmation; Update then exits on A or cancels on B.
        /// </summary>
        private void exit_Click(TextButton item)
        {
            inExit = true;
            currentMenuItem = 0;
        }

        private void buy_Click(TextButton item)
        {
            // Any exception from opening the store is caught and answered with an asynchronous
            // message box; the null callback and state mean nothing runs when the box closes.
            try
            {
                Guide.ShowMarketplace(Game1.game.playerIndex);
            }
            catch (Exception)
            {
                Guide.BeginShowMessageBox("Can't buy",
                                  "Sorry, but it seems this account can't buy Xbox Live Indie Games",
                                  new string[] { "Ok" },
                                  0,
                                  MessageBoxIcon.Error,
                                  null,
                                  null);
            }
        }

        /// <summary>
        /// While true, Update handles only the overlay's B and X buttons and returns early, and
        /// Draw dims the screen and shows Game1.game.trialText on top.
        /// </summary>
        bool pauseForTrial = false;

        private void helpBack_Click(TextButton item)
        {
            inHelp = false;
            currentMenuItem = 0;
        }

        private void help_Click(TextButton item)
        {
            inHelp = true;
            currentMenuItem = 0;
        }

        /// <summary>
        /// Shared handler that plays the click sound after a button's own handler.
        /// </summary>
        private void UISystem_Click(TextButton item)
        {
            SoundManager.PlaySound(Sounds.Click);
        }

        /// <summary>
        /// Leaves game over for the main menu and calls SoundManager.UpdateMusic(true); pressing
        /// Start on the game-over screen in Update takes the same steps.
        /// </summary>
        private void gameoverBack_Click(TextButton item)
        {
            inGameOver = false;
            inMainMenu = true;
            currentMenuItem = 0;
            SoundManager.UpdateMusic(true);
        }
        /// <summary>
        /// Same path as Play Game on the main menu.
        /// </summary>
        private void playagain_Click(TextButton item)
        {
            startNewGame();
        }

        /// <summary>
        /// Ends the run from the pause menu through the same endGame used elsewhere.
        /// </summary>
        private void quitPause_Click(TextButton item)
        {
            endGame();
        }

        /// <summary>
        /// Resumes play; Start on the pause screen does the same.
        /// </summary>
        private void unpause_Click(TextButton item)
        {
            inPaused = false;
            currentMenuItem = 0;
        }

        /// <summary>
        /// Buys the top magnet tier. Stars are spent only when totalStars is strictly greater than
        /// the price, so at exactly 3000 stars the no-money sound plays; at 3001 the balance drops
        /// to 1, unlocked[8] is set and the button is marked purchased.
        /// </summary>
        private void magnet3_Click(UpgradeButton item)
        {
            if (Game1.game.totalStars > item.stars)
            {
                Game1.game.totalStars -= item.stars;
                Unlockables.unlocked[8] = true;
                item.purchased = true;

                SoundManager.PlaySound(Sounds.Upgrade);
            }
            else
            {
                SoundManager.PlaySound(Sounds.NoMoney);
            }
        }

        /// <summary>
        /// Same purchase rule as magnet3_Click, recording the purchase in unlocked[7].
        /// </summary>
        private void magnet2_Click(UpgradeButton item)
        {
            if (Game1.game.totalStars > item.stars)
            {
                Game1.game.totalStars -= item.stars;
                Unlockables.unlocked[7] = true;
                item.purchased = true;

                SoundManager.PlaySound(Sounds.Upgrade);
            }
            else
            {
                SoundManager.PlaySound(Sounds.NoMoney);
            }
        }

        /// <summary>
        /// Same purchase rule, recording the purchase in unlocked[6].
        /// </summary>
        private void magnet1_Click(UpgradeButton item)
        {
            if (Game1.game.totalStars > item.stars)
            {
                Game1.game.totalStars -= item.stars;
                Unlockables.unlocked[6] = true;
                item.purchased = true;

                SoundManager.PlaySound(Sounds.Upgrade);
            }
            else
            {
                SoundManager.PlaySound(Sounds.NoMoney);
            }
        }

        /// <summary>
        /// Same purchase rule, recording the purchase in unlocked[5].
        /// </summary>
        private void glide3_Click(UpgradeButton item)
        {
            if (Game1.game.totalStars > item.stars)
            {
                Game1.game.totalStars -= item.stars;
                Unlockables.unlocked[5] = true;
                item.purchased = true;

                SoundManager.PlaySound(Sounds.Upgrade);
            }
            else
            {
                SoundManager.PlaySound(Sounds.NoMoney);
            }
        }

        /// <summary>
        /// Same purchase rule, recording the purchase in unlocked[4].
        /// </summary>
        private void glide2_Click(UpgradeButton item)
        {
            if (Game1.game.totalStars > item.stars)
            {
                Game1.game.totalStars -= item.stars;
                Unlockables.unlocked[4] = true;
                item.purchased = true;

                SoundManager.PlaySound(Sounds.Upgrade);
            }
            else
            {
                SoundManager.PlaySound(Sounds.NoMoney);
            }
        }

        /// <summary>
        /// Same purchase rule, recording the purchase in unlocked[3].
        /// </summary>
        private void glide1_Click(UpgradeButton item)
        {
            if (Game1.game.totalStars > item.stars)
            {
                Game1.game.totalStars -= item.stars;
                Unlockables.unlocked[3] = true;
                item.purchased = true;

                SoundManager.PlaySound(Sounds.Upgrade);
            }
            else
            {
                SoundManager.PlaySound(Sounds.NoMoney);
            }
        }

        /// <summary>
        /// Same purchase rule, recording the purchase in unlocked[2].
        /// </summary>
        private void boost3_Click(UpgradeButton item)
        {
            if (Game1.game.totalStars > item.stars)
            {
                Game1.game.totalStars -= item.stars;
                Unlockables.unlocked[2] = true;
                item.purchased = true;

                SoundManager.PlaySound(Sounds.Upgrade);
            }
            else
            {
                SoundManager.PlaySound(Sounds.NoMoney);
            }
        }

        /// <summary>
        /// Same purchase rule, recording the purchase in unlocked[1].
        /// </summary>
        private void boost2_Click(UpgradeButton item)
        {
            if (Game1.game.totalStars > item.stars)
            {
                Game1.game.totalStars -= item.stars;
                Unlockables.unlocked[1] = true;
                item.purchased = true;

                SoundManager.PlaySound(Sounds.Upgrade);
            }
            else
            {
                SoundManager.PlaySound(Sounds.NoMoney);
            }
        }


        /// <summary>
        /// First grid cell: with 300 stars and a price of 300 the strict comparison refuses it, and
        /// with 301 stars the balance drops to 1 and unlocked[0] is set.
        /// </summary>
        private void boost1_Click(UpgradeButton item)
        {
            if (Game1.game.totalStars > item.stars)
            {
                Game1.game.totalStars -= item.stars;
                Unlockables.unlocked[0] = true;
                item.purchased = true;

                SoundManager.PlaySound(Sounds.Upgrade);
            }
            else
            {
                SoundManager.PlaySound(Sounds.NoMoney);
            }
        }

        /// <summary>
        /// Returns from the shop to the main menu with the selection back on the first entry.
        /// </summary>
        private void upgradeBack_Click(TextButton item)
        {
            inUpgrade = false;
            currentMenuItem = 0;
        }

        /// <summary>
        /// Returns from options to the main menu with the selection back on the first entry.
        /// </summary>
        private void optionsBack_Click(TextButton item)
        {
            inOptions = false;
            currentMenuItem = 0;
        }

        /// <summary>
        /// Flips the shared sound-effects setting and rewrites this button's own label to match;
        /// nothing else is called here.
        /// </summary>
        private void sfx_Click(TextButton item)
        {
            Game1.game.sfxOn = !Game1.game.sfxOn;


            if (Game1.game.sfxOn)
            {
                item.text = "Sounds On";
            }
            else
            {
                item.text = "Sounds Off";
            }
        }

        /// <summary>
        /// Flips the music setting, updates the label, then calls SoundManager.UpdateMusic(true),
        /// the same call used when returning to the main menu.
        /// </summary>
        private void music_Click(TextButton item)
        {
            Game1.game.musicOn = !Game1.game.musicOn;

            if (Game1.game.musicOn)
            {
                item.text = "Music On";
            }
            else
            {
                item.text = "Music Off";
            }

            SoundManager.UpdateMusic(true);
        }

        private void review_Click(TextButton item)
        {
            reviewGame();
        }

        private void options_Click(TextButton item)
        {
            inOptions = true;
            currentMenuItem = 0;
        }

        /// <summary>
        /// In trial mode the shop stays closed and the trial overlay opens instead.
        /// </summary>
        private void upgrade_Click(TextButton item)
        {
            if (Guide.IsTrialMode)
            {
                pauseForTrial = true;
            }
            else
            {
                inUpgrade = true;
                currentMenuItem = 0;
            }
        }

        private void play_Click(TextButton item)
        {
            startNewGame();
        }

        /// <summary>
        /// True only on the frame a button goes from up to down: the live pad state must show it
        /// down while Game1.game.lastState, which must hold the previous frame's state, shows it
        /// up. Holding A therefore clicks once.
        /// </summary>
        bool justPressed(Buttons b)
        {
            return (GamePad.GetState(Game1.game.playerIndex).IsButtonDown(b) && (Game1.game.lastState.IsButtonUp(b)));
        }

        bool gameoverCanClick = false;
        /// <summary>
        /// Seconds left before a held direction steps again; 0 means the next press moves at once.
        /// </summary>
        float movetimer = 0;

        /// <summary>
        /// Takes the frame's elapsed time. Navigation adjusts currentMenuItem first; then at most
        /// one screen, checked in the order paused, exit, game over, shop, options, help, main
        /// menu, wraps the index and handles its buttons.
        /// </summary>
        public void Update(TimeSpan time)
        {
            if (pauseForTrial)
            {
                if (GamePad.GetState(Game1.game.playerIndex).IsButtonDown(Buttons.B))
                {
                    pauseForTrial = false;
                    return;
                }
                else
                {
                    // X tries to open the store, showing a message box if that throws, and closes
                    // the overlay either way; B alone just closes it.
                    if (GamePad.GetState(Game1.game.playerIndex).IsButtonDown(Buttons.X))
                    {
                        try
                        {
                            Guide.ShowMarketplace(Game1.game.playerIndex);
                        }
                        catch
                        {
                            Guide.BeginShowMessageBox("Can't Buy",
                                  "Sorry about that, but it seems you can't purchase Pigs Can't Fly on this account for some reason.",
                                  new string[] { " Ok" },
                                  0,
                                  MessageBoxIcon.Alert,
                                  null,
                                  null);
                        }
                        pauseForTrial = false;
                    }
                }
                // Returning here freezes all menu navigation while the overlay is up.
                return;
            }
            else
            {

                if (Guide.IsVisible)
                {
                    //! Pause if guide is visible.
                    return;
                }
                bool moving = false;

                // Down moves one entry, or one grid row (3) in the shop. On the first held frame
                // movetimer falls to 0 or below, so the move happens at once; after that it
                // repeats every 0.4 seconds while the direction is held.
                if (GamePad.GetState(Game1.game.playerIndex).IsButtonDown(Buttons.DPadDown) || GamePad.GetState(Game1.game.playerIndex).IsButtonDown(Buttons.LeftThumbstickDown))
                {
                    moving = true;
                    movetimer -= (float)time.TotalSeconds;
                    if (movetimer <= 0)
                    {
                        if (inUpgrade)
                        {
                            currentMenuItem += 3;
                        }
                        else
                        {
                            currentMenuItem += 1;
                        }
                        movetimer = .4f;
                    }
                }
                // Mirrors the down branch with negative steps; both branches count down the same
                // movetimer.
                if (GamePad.GetState(Game1.game.playerIndex).IsButtonDown(Buttons.DPadUp) || GamePad.GetState(Game1.game.playerIndex).IsButtonDown(Buttons.LeftThumbstickUp))
                {
                    moving = true;
                    movetimer -= (float)time.TotalSeconds;
                    if (movetimer <= 0)
                    {
                        if (inUpgrade)
                        {
                            currentMenuItem -= 3;
                        }
                        else
                        {
                            currentMenuItem -= 1;
                        }
                        movetimer = .4f;
                    }
                }
                // Left and right only apply in the shop and step one cell; because the index is
                // linear, stepping past a row's end carries into the next row, so right from 2
                // gives 3, the first cell of the second row.
                if (inUpgrade && (GamePad.GetState(Game1.game.playerIndex).IsButtonDown(Buttons.DPadRight) || GamePad.GetState(Game1.game.playerIndex).IsButtonDown(Buttons.LeftThumbstickRight)))
                {
                    moving = true;
                    movetimer -= (float)time.TotalSeconds;
                    if (movetimer <= 0)
                    {
                        currentMenuItem ++;
                        movetimer = .4f;
                    }
                }
                else if (inUpgrade && (GamePad.GetState(Game1.game.playerIndex).IsButtonDown(Buttons.DPadLeft) || GamePad.GetState(Game1.game.playerIndex).IsButtonDown(Buttons.LeftThumbstickLeft)))
                {
                    moving = true;
                    movetimer -= (float)time.TotalSeconds;
                    if (movetimer <= 0)
                    {
                        currentMenuItem--;
                        movetimer = .4f;
                    }
                }

                // Releasing every direction clears the countdown, so the next press moves without
                // waiting.
                if (!moving)
                {
                    movetimer = 0;
                }


                if (!inGameOver)
                {
                    gameoverCanClick = false;
                }

                if (inPaused)
                {
                    // Wraps around the two pause buttons: -1 becomes 1 and 2 becomes 0, which
                    // covers a single step past either end per frame.
                    if (currentMenuItem < 0)
                    {
                        currentMenuItem = pausedButtons.Count - 1;
                    }
                    else if (currentMenuItem >= pausedButtons.Count)
                    {
                        currentMenuItem = 0;
                    }
                    if (justPressed(Buttons.A))
                    {
                        pausedButtons[currentMenuItem].setClick();
                    }
                    if (justPressed(Buttons.Start))
                    {
                        inPaused = false;
                        currentMenuItem = 0;
                    }
                }
                else if (inExit)
                {
                    // A closes the game through Game.Exit; B returns to whichever screen is still
                    // flagged underneath, normally the main menu.
                    if (justPressed(Buttons.A))
                    {
                        Game1.game.Exit();
                    }
                    else if (justPressed(Buttons.B))
                    {
                        inExit = false;
                    }
                }
                else if (inGameOver)
                {
                    // Same wrap as the pause screen, over the two game-over buttons.
                    if (currentMenuItem < 0)
                    {
                        currentMenuItem = gameoverButtons.Count - 1;
                    }
                    else if (currentMenuItem >= gameoverButtons.Count)
                    {
                        currentMenuItem = 0;
                    }

                    if (justPressed(Buttons.Start))
                    {
                        inGameOver = false;
                        inMainMenu = true;
                        currentMenuItem = 0;
                        SoundManager.UpdateMusic(true);
                    }

                    if (justPressed(Buttons.A))
                    {
                        gameoverButtons[currentMenuItem].setClick();
                    }
                }
                else if (inUpgrade)
                {
                    // Wraps the shop index by a full grid of 9 rather than snapping to an end,
                    // which keeps the column: up from 1 gives -2 and then 7, down from 7 gives 10
                    // and then 1, and left from 0 gives -1 and then 8.
                    if (currentMenuItem < 0)
                    {
                        currentMenuItem += 9;
                    }
                    else if (currentMenuItem >= upgradeButtons.Count)
                    {
                        currentMenuItem -= 9;
                    }

                    // Clears every selected flag and then sets the current one, so exactly one
                    // upgrade button carries the flag each frame.
                    for (int i = 0; i < upgradeButtons.Count; i++)
                    {
                        upgradeButtons[i].selected = false;
                    }

                    upgradeButtons[currentMenuItem].selected = true;

                    if (justPressed(Buttons.B))
                    {
                        currentMenuItem = 0;
                        inUpgrade = false;
                    }

                    if (justPressed(Buttons.A))
                    {
                        upgradeButtons[currentMenuItem].setClick();
                    }
                }
                else if (inOptions)
                {
                    // Same wrap over the three options buttons.
                    if (currentMenuItem < 0)
                    {
                        currentMenuItem = optionsButtons.Count - 1;
                    }
                    else if (currentMenuItem >= optionsButtons.Count)
                    {
                        currentMenuItem = 0;
                    }

                    if (justPressed(Buttons.B))
                    {
                        currentMenuItem = 0;
                        inOptions = false;
                    }

                    if (justPressed(Buttons.A))
                    {
                        optionsButtons[currentMenuItem].setClick();
                    }
                }
                else if (inHelp)
                {
                    // The help screen has one button, so any step wraps back to 0.
                    if (currentMenuItem < 0)
                    {
                        currentMenuItem = helpButtons.Count - 1;
                    }
                    else if (currentMenuItem >= helpButtons.Count)
                    {
                        currentMenuItem = 0;
                    }

                    if (justPressed(Buttons.A))
                    {
                        helpButtons[currentMenuItem].setClick();
                    }
                    else if(justPressed(Buttons.B))
                    {
                        inHelp = false;
                    }
                }
                else if (inMainMenu)
                {
                    // The bounds come from the live list count, which is 6 in trial mode and 5
                    // otherwise, and the count shrinks when Draw removes the buy entry.
                    if (currentMenuItem < 0)
                    {
                        currentMenuItem = mainMenuButtons.Count - 1;
                    }
                    else if (currentMenuItem >= mainMenuButtons.Count)
                    {
                        currentMenuItem = 0;
                    }

                    if (justPressed(Buttons.A))
                    {
                        mainMenuButtons[currentMenuItem].setClick();
                    }
                }
            }
        }

        /// <summary>
        /// Ends a game.
        /// </summary>
        public void endGame()
        {
            // Switches to the game-over screen from play or pause, with the selection on Play
            // Again.
            inPaused = false;
            inGameOver = true;
            currentMenuItem = 0;

            // The comparison is strict, so a score equal to the top score plays the game-over
            // sound rather than the new-highscore sound.
            if (Game1.game.topScore < Game1.game.pig.score)
            {
                Game1.game.topScore = Game1.game.pig.score;

                SoundManager.PlaySound(Sounds.NewHighscore);
            }
            else
            {
                SoundManager.PlaySound(Sounds.GameOver);
            }

            // Pop plays in both cases, after the result sound.
            SoundManager.PlaySound(Sounds.Pop);

            // magnetLoop can be null, so Stop is only called when it is set.
            if (SoundManager.magnetLoop != null)
            {
                SoundManager.magnetLoop.Stop(true);
            }
            SoundManager.stopTimeWarning();
           

            // Banks the run's collected stars into the total that the shop spends.
            Game1.game.totalStars += Game1.game.pig.starCount;
            Game1.game.dreamBubble = new DreamBubble();

        }
        private void reviewGame()
        {
        }

        /// <summary>
        /// Called from both Play Game and Play Again; Game1.game.Reset runs first, and these fields
        /// are set after it, so their values override whatever Reset leaves. It also drops the
        /// dream bubble that endGame created.
        /// </summary>
        public void startNewGame()
        {
            Game1.game.Reset();
            Game1.game.flashUp = true;
            Game1.game.flashAlpha = 0;

            Game1.game.dreamBubble = null;
            Game1.game.currentLevel = 0;
        }

        /// <summary>
        /// One SpriteBatch pass in Immediate mode with non-premultiplied blending, so colours blend
        /// by their straight alpha. The screen is chosen in the order paused, game over, help,
        /// exit, shop, options, main menu, which differs from Update's order, and the trial overlay
        /// is drawn on top of whatever screen that is.
        /// </summary>
        public void Draw()
        {
            Game1.game.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);

            // The mud background drawn for the main menu stays under any screen that leaves
            // inMainMenu true, such as options, help, the quit prompt and the shop.
            if (inMainMenu)
            {
                Game1.game.spriteBatch.Draw(pigMudTexture, Vector2.Zero, Color.White);
            }

            if (inPaused)
            {
                Game1.game.spriteBatch.Draw(pausedTexture, Vector2.Zero, Color.White);

                // Centres each line by subtracting half its measured width from 640; a string 300
                // pixels wide starts at x 490.
                Game1.game.spriteBatch.DrawString(font, "Score: " + Game1.game.pig.score.ToString("0"), new Vector2(640 - font.MeasureString("Score: " + Game1.game.pig.score.ToString("0")).X / 2, 220), Color.White);
                Game1.game.spriteBatch.DrawString(font, "Top Score: " + Game1.game.topScore.ToString("0"), new Vector2(640 - font.MeasureString("Top Score: " + Game1.game.topScore.ToString("0")).X / 2, 280), Color.White);
                
                for (int i = 0; i < pausedButtons.Count; i++)
                {
                    // The selected entry is drawn with the bright font; every other entry uses the
                    // normal font.
                    if (i == currentMenuItem)
                    {
                        Game1.game.spriteBatch.DrawString(clickedFont, pausedButtons[i].text, pausedButtons[i].position, Color.White);
                    }
                    else
                    {
                        Game1.game.spriteBatch.DrawString(font, pausedButtons[i].text, pausedButtons[i].position, Color.White);
                    }
                }
            }
            else if (inGameOver)
            {
                Game1.game.spriteBatch.Draw(pigMudTexture, Vector2.Zero, Color.White);
                Game1.game.spriteBatch.Draw(gameOverTexture, new Vector2(640 - gameOverTexture.Width / 2, 25), Color.White);

                Game1.game.spriteBatch.DrawString(font, "Score: " + Game1.game.pig.score.ToString("0"), new Vector2(640 - font.MeasureString("Score: " + Game1.game.pig.score.ToString("0")).X / 2, 230), Color.White);
                Game1.game.spriteBatch.DrawString(smallFont, "Top Score: " + Game1.game.topScore.ToString("0"), new Vector2(640 - smallFont.MeasureString("Top Score: " + Game1.game.topScore.ToString("0")).X / 2, 310), Color.White);

                for (int i = 0; i < gameoverButtons.Count; i++)
                {
                    if (i == currentMenuItem)
                    {
                        Game1.game.spriteBatch.DrawString(clickedFont, gameoverButtons[i].text, gameoverButtons[i].position, Color.White);
                    }
                    else
                    {
                        Game1.game.spriteBatch.DrawString(font, gameoverButtons[i].text, gameoverButtons[i].position, Color.White);
                    }
                }

            } 
            else if (inHelp)
            {
                Game1.game.spriteBatch.Draw(window, windowPos, Color.White);
                Game1.game.spriteBatch.Draw(logo, logoPos, Color.White);

                // Using half the measured size as the origin puts the centre of the whole text
                // block at (640, 320), scaled to 0.8.
                Game1.game.spriteBatch.DrawString(smallFont, helpText, new Vector2(640, 320), Color.White, 0, smallFont.MeasureString(helpText)/2, .8f, 0, 1);

                for (int i = 0; i < helpButtons.Count; i++)
                {
                    if (i == currentMenuItem)
                    {
                        Game1.game.spriteBatch.DrawString(clickedFont, helpButtons[i].text, helpButtons[i].position, Color.White);
                    }
                    else
                    {
                        Game1.game.spriteBatch.DrawString(font, helpButtons[i].text, helpButtons[i].position, Color.White);
                    }
                }
            }
            else if (inExit)
            {
                Game1.game.spriteBatch.Draw(window, windowPos, Color.White);
                Game1.game.spriteBatch.Draw(logo, logoPos, Color.White);

                Game1.game.spriteBatch.DrawString(font, "Press A to Exit", new Vector2(640-font.MeasureString("Press A to Exit").X/2, 300), Color.White);
                Game1.game.spriteBatch.DrawString(font, "Press B to Cancel", new Vector2(640 - font.MeasureString("Press B to Cancel").X / 2, 390), Color.White);
            }
            else if (inUpgrade)
            {
                // Shows the current star balance, centred near the top of the shop.
                Game1.game.spriteBatch.DrawString(smallFont, "Current: " + Game1.game.totalStars + "*", new Vector2(640 - smallFont.MeasureString("Current: " + Game1.game.totalStars + "*").X / 2, 100), Color.White);
                
                for (int i = 0; i < upgradeButtons.Count; i++)
                {
                    upgradeButtons[i].Draw();
                }

                // The back label switches to the bright font only while the button's clicked flag
                // is set.
                if (upgradeBack.clicked)
                {
                    Game1.game.spriteBatch.DrawString(clickedFont, upgradeBack.text, upgradeBack.position, Color.White);
                }
                else
                {
                    Game1.game.spriteBatch.DrawString(font, upgradeBack.text, upgradeBack.position, Color.White);
                }
            }
            else if (inOptions)
            {
                Game1.game.spriteBatch.Draw(window, windowPos, Color.White);
                Game1.game.spriteBatch.Draw(logo, logoPos, Color.White);

                for (int i = 0; i < optionsButtons.Count; i++)
                {
                    if (i == currentMenuItem)
                    {
                        Game1.game.spriteBatch.DrawString(clickedFont, optionsButtons[i].text, optionsButtons[i].position, Color.White);
                    }
                    else
                    {
                        Game1.game.spriteBatch.DrawString(font, optionsButtons[i].text, optionsButtons[i].position, Color.White);
                    }
                }

                // Two credit lines centred on x 640 at 0.7 scale, using the same half-size origin
                // as the help text.
                Game1.game.spriteBatch.DrawString(smallFont, "Code and Art: Alex Carver", new Vector2(640, 500), Color.White, 0, smallFont.MeasureString("Code and Art: Alex Carver") / 2, .7f, 0, 1);
                Game1.game.spriteBatch.DrawString(smallFont, "Music and Sfx: Sam Rivers", new Vector2(640, 530), Color.White, 0, smallFont.MeasureString("Music and Sfx: Sam Rivers") / 2, .7f, 0, 1);


            }
            else if (inMainMenu)
            {
                Game1.game.spriteBatch.Draw(window, windowPos, Color.White);
                Game1.game.spriteBatch.Draw(logo, logoPos, Color.White);
                for (int i = 0; i < mainMenuButtons.Count; i++)
                {
                    if (i == currentMenuItem)
                    {
                        Game1.game.spriteBatch.DrawString(clickedFont, mainMenuButtons[i].text, mainMenuButtons[i].position, Color.White);
                    }
                    else
                    {
                        Game1.game.spriteBatch.DrawString(font, mainMenuButtons[i].text, mainMenuButtons[i].position, Color.White);
                    }
                }
                // Once the game is bought while running, the trial-only buy entry, which sits
                // second-last, is removed and the selection reset. Outside trial mode the
                // second-last entry is Help, which does not contain "Buy", so nothing changes. The
                // check runs after the loop, so this frame was drawn with the old list.
                if (mainMenuButtons[mainMenuButtons.Count - 2].text.Contains("Buy") && !Guide.IsTrialMode)
                {
                    mainMenuButtons.RemoveAt(mainMenuButtons.Count - 2);
                    currentMenuItem = 0;
                }
            }

            if (pauseForTrial)
            {
                // Dims the frame with Game1.game.white tinted almost black at alpha 170 of 255,
                // about two-thirds opacity under the non-premultiplied blend.
                Game1.game.spriteBatch.Draw(Game1.game.white, new Rectangle(0, 0, 1280, 720), new Color(1,1,1,170));

                for (int i = 0; i < Game1.game.trialText.Count; i++)
                {
                    // Lines stack 50 pixels apart from y 300, and the last line gets an extra
                    // 50-pixel gap; with three lines they land at 300, 350 and 450.
                    int temp = 300 + i * 50;
                    if (i == Game1.game.trialText.Count - 1)
                    {
                        temp += 50;
                    }
                    Game1.game.spriteBatch.DrawString(smallFont, Game1.game.trialText[i], new Vector2(640 - smallFont.MeasureString(Game1.game.trialText[i]).X / 2, temp), Color.White);
                }
            }

            // Closes the Begin at the top of Draw; every branch above draws between the two calls.
            Game1.game.spriteBatch.End();
        }
    }
}
