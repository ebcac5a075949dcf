/*
 * Runs a side-scrolling game in which a pig moves across levels that are appended as it advances,
 * with loading, the start screen, a trial-purchase prompt, gameplay and menus all driven from one
 * Update/Draw loop. Startup is staged across frames: LoadContent loads only two splash images, and
 * Draw counts down loadCounter and calls LoadRest to build the world. After that, a Start press on
 * any pad picks the controlling player and creates the UI. Shared state sits in public fields of
 * the instance held in the static game field, which LevelTitle reads. Each frame the scene is
 * drawn offscreen, run through bloom, then overlaid with UI, flash, dream-bubble and trial layers.
 * Progress is kept in two isolated-storage text files, written on exit and read during LoadRest.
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
using System.IO.IsolatedStorage;

namespace PigsCantFly
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Set in the constructor to the running instance, so other types can reach the shared
        /// fields without a reference being passed in.
        /// </summary>
        public static Game1 game;
        GraphicsDeviceManager graphics;
        public SpriteBatch spriteBatch;

        /// <summary>
        /// Chosen in Update as the first of the four pads found pressing Start; every later input
        /// read uses only this pad.
        /// </summary>
        public PlayerIndex playerIndex;

        public Pig pig;
        public BaseCamera camera;
        /// <summary>
        /// Index into levels of the level being drawn; clamped back into range whenever a level is
        /// removed.
        /// </summary>
        public int currentLevel;
        public SpriteFont font;
        public SpriteFont smallFont;
        public Texture2D white;

		public Hud hud;

        /// <summary>
        /// Offscreen target the whole scene is drawn into before bloom; the dream bubble is
        /// captured into dreambubbleTarget from the bloom output.
        /// </summary>
        public RenderTarget2D backBuffer;
        public RenderTarget2D dreambubbleTarget;

        BasicEffect basicEffect;

        Backdrop backDrop;

        public List<Level> levels = new List<Level>();
		/// <summary>
		/// True while the start screen is shown; set at the end of LoadRest and cleared by the
		/// first Start press.
		/// </summary>
		public bool pressStart;

        public StarManager starManager;

        public float topScore;

        public UISystem uiSystem;

        public ParticleManager particleManager;
        /// <summary>
        /// Persisted as the first line of data.pcf.
        /// </summary>
        public int totalStars;

        public DreamBubble dreamBubble;

        /// <summary>
        /// Pad state from the previous frame, compared against the current one so holding Start
        /// pauses only on the press, not on every frame.
        /// </summary>
        public GamePadState lastState;

        public BloomComponent bloom;

        /// <summary>
        /// While true, Update skips gameplay and only handles the buy/return prompt, and Draw
        /// overlays the trial text.
        /// </summary>
        public bool pauseForTrial;

        public bool musicOn = true;
        public bool sfxOn = true;

        /// <summary>
        /// Counts levels created since the last Reset, starting at 1 and incremented on each
        /// append.
        /// </summary>
        public int levelsCount;

        public List<string> trialText = new List<string>();

        /// <summary>
        /// Set when the purchase screen is opened; checked once the guide closes to learn whether
        /// the purchase went through.
        /// </summary>
        public bool triedToBuy { get; set; }

        Texture2D loadingTexture;
        Texture2D pressStartTexture;

        /// <summary>
        /// Frame countdown that drives deferred loading in Draw: Update does nothing while it is
        /// above zero, and LoadRest runs when it reaches 3.
        /// </summary>
        int loadCounter = 5;

        /// <summary>
        /// flashUp and flashDown are the rising and falling halves of a full-screen white flash
        /// whose opacity is flashAlpha.
        /// </summary>
        public bool flashUp;
        public bool flashDown;
        public float flashAlpha;

        int maxTrialLevels = 1;

        public static Random random = new Random();

        public List<LevelTitle> levelTitles = new List<LevelTitle>();

		public Game1()
		{
            
			// The manager must exist before the preferred size and multisampling are set and
			// applied below.
			graphics = new GraphicsDeviceManager(this);
			Content.RootDirectory = "Content";
            
            game = this;

			graphics.PreferredBackBufferHeight = 720;
			graphics.PreferredBackBufferWidth = 1280;
            graphics.PreferMultiSampling = true;			

			// The gamer services component is required for the Guide calls used by the trial
			// prompt.
			Components.Add(new GamerServicesComponent(this));

            graphics.ApplyChanges();
            
		}

		/// <summary>
		/// Allows the game to perform any initialization it needs to before starting to run.
		/// This is where it can query for any required services and load any non-graphic
		/// related content.  Calling base.Initialize will enumerate through any components
		/// and initialize them as well.
		/// </summary>
		protected override void Initialize()
		{
            // Runs before base.Initialize, which in XNA calls LoadContent, so the unlockables list
            // exists before anything reads or saves it.
            Unlockables.Initialize();

			base.Initialize();
            
		}

		/// <summary>
		/// LoadContent will be called once per game and is the place to load
		/// all of your content.
		/// </summary>
		protected override void LoadContent()
		{
            // Only the two splash images load here; the rest is deferred to LoadRest so the
            // loading image can be presented first.
            loadingTexture = Content.Load<Texture2D>("loading");
            pressStartTexture = Content.Load<Texture2D>("pressStart");
            
            spriteBatch = new SpriteBatch(GraphicsDevice);
        }

        /// <summary>
        /// Builds everything gameplay needs, called once from Draw when loadCounter reaches 3. The
        /// order matters: starManager must exist before Reset clears its stars, and Reset builds a
        /// default level and pig that loadState then replaces if a saved run exists.
        /// </summary>
        protected void LoadRest()
        {
            camera = new BaseCamera();
            camera.Position = new Vector3(1500, 0, 1500);
            camera.LookAt = new Vector3(1500, 0, 0);

            starManager = new StarManager();

			hud = new Hud();
			font = Content.Load<SpriteFont>("folkFont_big");
            smallFont = Content.Load<SpriteFont>("folkFont_36");
            white = Content.Load<Texture2D>("white");

            backDrop = new Backdrop();

            // Reads data.pcf into totalStars, topScore, the music and sfx flags and the
            // unlockables; if the file is missing or unreadable, the field defaults stay.
            loadData();

            SoundManager.Initialize();

            basicEffect = new BasicEffect(GraphicsDevice);

            // Both targets match the 1280x720 back buffer, use two multisamples, and preserve
            // their contents when unbound.
            backBuffer = new RenderTarget2D(
    GraphicsDevice, 1280, 720, false, SurfaceFormat.Color, DepthFormat.Depth24, 2, RenderTargetUsage.PreserveContents);

            dreambubbleTarget = new RenderTarget2D(
GraphicsDevice, 1280, 720, false, SurfaceFormat.Color, DepthFormat.Depth24, 2, RenderTargetUsage.PreserveContents);


            particleManager = new ParticleManager();

			Reset();
            loadState();

            trialText.Add("Want to keep playing Pigs Can't Fly?");
            trialText.Add("Buy now, for an infinity of additional islands");
            trialText.Add("to soar and squee over!");
            trialText.Add("Unlock powerups!");
            trialText.Add("Help a little pig fullfill its Dream!");
            trialText.Add("X - Buy Now      B - Return to Menu");

            // Bloom is not added to Components, so Update and Draw call its Update and Draw
            // explicitly.
            bloom = new BloomComponent(this);
            bloom.Initialize();
            bloom.LoadContent();
            bloom.Settings = BloomSettings.PresetSettings[0];

            SoundManager.UpdateMusic(false);

            // Set last, so the start screen appears only once everything above is ready.
            pressStart = true;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

		/// <summary>
		/// UnloadContent will be called once per game and is the place to unload
		/// all content.
		/// </summary>
		protected override void UnloadContent()
		{
		}

		/// <summary>
		/// Starts a fresh run: clears stars and levels, adds one generated level, and places a new
		/// pig 5 units above the end of that level's fourth segment, so the first level must have
		/// at least four segments.
		/// </summary>
		public void Reset()
		{
            starManager.stars.Clear();
            levels.Clear();
            levels.Add(new Level(true));
            levelsCount = 1;
            pig = new Pig();

            pig.position.X = levels[0].segments[3].end.X;
            pig.position.Y = levels[0].segments[3].end.Y + 5;
            dreamBubble = null;

            // uiSystem is null until Start is pressed on the start screen, and Reset runs before
            // that during LoadRest.
            if (uiSystem != null)
            {
                uiSystem.inGameOver = false;
            }
		}            

        protected override void OnExiting(Object sender, ExitingEventArgs args)
        {
            // The run state is saved before the persistent data; saveState deletes the state file
            // instead when the game sits in the main menu or game over.
            saveState();
            saveData();
            base.OnExiting(sender, args);
        }

		/// <summary>
		/// Allows the game to run logic such as updating the world,
		/// checking for collisions, gathering input, and playing audio.
		/// </summary>
		/// <param name="gameTime">Provides a snapshot of timing values.</param>
		protected override void Update(GameTime gameTime)
		{
            // Before loading finishes there is nothing to update; base.Update still runs on this
            // and every other early return so components such as gamer services keep ticking.
            if (loadCounter > 0)
            {
                base.Update(gameTime);
                return;
            }

            if (pressStart)
            {
                for (int i = 0; i < 4; i++)
                {
                    GamePadState thisState = GamePad.GetState((PlayerIndex)i);

                    if (thisState.IsButtonDown(Buttons.Start))
                    {
                        pressStart = false;
                        playerIndex = (PlayerIndex)i;
                        uiSystem = new UISystem();
                        // When loadState restored a saved run, wantPause is true, so the game
                        // skips the main menu and the pause below opens the restored run.
                        uiSystem.inMainMenu = !wantPause;

                        base.Update(gameTime);
                        return;
                    }
                }

                base.Update(gameTime);
                return;
            }

            // The flash rises and falls at 2 per second, so each half lasts about 0.5 s; at full
            // white the menus are closed and music switched, hiding the change behind the flash.
            if (flashUp)
            {
                flashAlpha += (float)gameTime.ElapsedGameTime.TotalSeconds * 2;
                if (flashAlpha > 1)
                {
                    flashUp = false;
                    flashDown = true;
                    flashAlpha = 1;

                    uiSystem.inMainMenu = false;
                    uiSystem.inGameOver = false;
                    SoundManager.UpdateMusic(true);

                }
            }
            else if (flashDown)
            {
                flashAlpha -= (float)gameTime.ElapsedGameTime.TotalSeconds * 2;
                if (flashAlpha <= 0)
                {
                    flashDown = false;
                    flashAlpha = 0;


                }
            }

            // The camera follows the pig even when gameplay is paused or menus are open.
            updateCamera(gameTime);

            // Runs once the purchase guide has closed after a buy attempt: still in trial mode
            // means no purchase, so the run ends; otherwise play resumes.
            if (pauseForTrial && triedToBuy && !Guide.IsVisible)
            {
                triedToBuy = false;
                if (Guide.IsTrialMode)
                {
                    this.endTrial(null);
                }
                else
                {
                    pauseForTrial = false;
                }
            }

            if (pauseForTrial)
            {

                GamePadState gamePadState = GamePad.GetState(playerIndex);
                if (gamePadState.IsButtonDown(Buttons.X))
                {
                    try
                    {
                        // If opening the marketplace throws, a message box is shown instead, and
                        // its callback is endTrial, so closing it ends the run.
                        Guide.ShowMarketplace(playerIndex);
                        triedToBuy = true;
                    }
                    catch
                    {
                        Guide.BeginShowMessageBox("Can't Buy", "Sorry about that, but it seems you can't purchase Pigs Can't Fly on this account for some reason.", new string[1] {" Ok"}, 0, MessageBoxIcon.Alert, this.endTrial, null);
                    }
                }
                else if (GamePad.GetState(playerIndex).IsButtonDown(Buttons.B))
                {
                    this.endTrial(null);
                }
                // The early return keeps gameplay frozen while the prompt is up; lastState is
                // still refreshed so a Start held here does not pause once play resumes.
                lastState = GamePad.GetState(playerIndex);
                base.Update(gameTime);
                return;
            }

            // Gameplay advances only when no menu, game-over or pause screen is up; otherwise only
            // the UI updates.
            if (!uiSystem.inMainMenu && !uiSystem.inGameOver && !uiSystem.inPaused)
            {
                pig.Update(gameTime);


				hud.Update(gameTime.ElapsedGameTime);

                backDrop.Update(gameTime.ElapsedGameTime);

                starManager.Update(gameTime.ElapsedGameTime);

                // Falling below a height of -1000 ends the run.
                if (pig.position.Y < -1000)
                {
                    uiSystem.endGame();
                }

                // Iterated backwards because LevelTitle.Update can remove its own entry from this
                // list.
                for (int i = levelTitles.Count - 1; i >= 0; i--)
                {
                    levelTitles[i].Update(gameTime);
                }

                // A finished level is dropped once its last node is more than 1000 units behind
                // the pig; iterating backwards keeps RemoveAt from skipping entries. Removing
                // shifts indexes, so the pig's segment index goes back to 0 and currentLevel is
                // clamped: with one level left and currentLevel 1 it becomes 0, and with none left
                // Count - 1 is -1, which the second check raises to 0.
                for (int i = levels.Count - 1; i >= 0; i--)
                {
                    if (levels[i].doneGenerating && levels[i].nodes[levels[i].nodes.Count-1].X < pig.position.X - 1000)
                    {
                        pig.lastSegment = 0;
                        levels.RemoveAt(i);
                        if (currentLevel > levels.Count - 1)
                        {
                            currentLevel = levels.Count - 1;
                        }

                        if (currentLevel < 0)
                        {
                            currentLevel = 0;
                        }
                    }
                    else
                    {
                        levels[i].Update();
                    }
                }

                // If every level was dropped, a new one is added at once so the lists are never
                // empty during Draw.
                if (levels.Count == 0)
                {
                    levels.Add(new Level(true));
                    levelsCount++;
                }
                else
                {
                    try
                    {
                        // A new level is appended only when the pig passes the current level's
                        // nextLevelPoint, the current level is the last one and it has finished
                        // generating, so at most one level is added per frame.
                        if (pig.position.X > levels[currentLevel].nextLevelPoint && currentLevel == levels.Count - 1 && levels[currentLevel].doneGenerating)
                        {
                            levels.Add(new Level(true));
                            levelsCount++;
                        }
                    }
                    catch (Exception exc)
                    {
                    }
                }

                if (pig.timeAvailable <= 0)
                {
                    uiSystem.endGame();
                }

                // Edge-triggered: pauses only when Start is down now and was up on the previous
                // frame.
                if (GamePad.GetState(playerIndex).IsButtonDown(Buttons.Start) && lastState.IsButtonUp(Buttons.Start))
                {
                    uiSystem.inPaused = true;
                }

                particleManager.Update(gameTime.ElapsedGameTime);
            }
            else
            {
                uiSystem.Update(gameTime.ElapsedGameTime);
            }

            // The dream bubble updates regardless of menu or pause state.
            if (dreamBubble != null)
            {
                dreamBubble.Update(gameTime.ElapsedGameTime);
            }

            // Set by a successful loadState; handled after the gameplay block so a restored run
            // pauses before any gameplay update.
            if (wantPause)
            {
                wantPause = false;
                uiSystem.inPaused = true;
            }

             SoundManager.Update(gameTime.ElapsedGameTime);

             bloom.Update(gameTime);

            lastState = GamePad.GetState(playerIndex);
			base.Update(gameTime);
        }

        bool wantPause;

        /// <summary>
        /// Its IAsyncResult signature lets it serve as the message box callback as well as a direct
        /// call with null.
        /// </summary>
        public void endTrial(IAsyncResult ar)
        {
            uiSystem.endGame();
            pauseForTrial = false;
        }

        /// <summary>
        /// Smoothed camera distance along Z; it starts at 0, so the first frames zoom out from the
        /// origin toward the target.
        /// </summary>
        float camSmooth;

        /// <summary>
        /// Places the camera in front of the pig looking straight down -Z, since position and
        /// LookAt share X and Y. The view height tracks half the pig's height plus 150, at least
        /// 250: pig Y 0 gives 250, and pig Y 1000 gives 650. For a high pig the needed distance
        /// uses a vertical field of view scaled by 480/800; any part of it beyond the base distance
        /// of 1750 is added on.
        /// </summary>
        private void updateCamera(GameTime gameTime)
        {
            float cameraCenter = 150;

            float reqHeightFull = Math.Max(250, pig.position.Y / 2 + cameraCenter);

            float reqHeight = 1750;

            float reqHeightFov = (pig.position.Y - reqHeightFull + cameraCenter) / (float)Math.Tan(((this.camera.FieldOfView * 480.0) / 800.0) / 2);

            float camHeight = Math.Max(reqHeightFov - reqHeight, 0);

            float requiredLook = reqHeight / (float)Math.Tan(this.camera.FieldOfView / 2);

            reqHeight += camHeight;

            // Exponential smoothing moving 5% toward the target each frame: from 0 with a 1750
            // target, the first frame gives 87.5 and the next about 170.6.
            camSmooth = (camSmooth * 0.95f) + (reqHeight * 0.05f);

            float tempLook = camSmooth / (float)Math.Tan(this.camera.FieldOfView / 2);
            // As the camera pulls back past its base distance, the view shifts ahead in X by a
            // fifth of the extra viewing distance, so more of the path ahead shows.
            float adjLook = ((tempLook - requiredLook) / 5f);

            camera.Position = new Vector3(pig.position.X + 500 + adjLook, reqHeightFull, camSmooth);
            camera.LookAt = new Vector3(pig.position.X + 500 + adjLook, reqHeightFull, 0);

            camera.Update(gameTime);
        }

		/// <summary>
		/// This is called when the game should draw itself.
		/// </summary>
		/// <param name="gameTime">Provides a snapshot of timing values.</param>
		protected override void Draw(GameTime gameTime)
		{
            // The first Draw calls happen before Update does anything, so loadCounter is counted
            // down here, not in Update.
            GraphicsDevice.Clear(new Color(0, 30, 75));

            // From 5: the first Draw leaves 4 and shows the loading image; the next leaves 3,
            // shows it again and runs LoadRest, which sets the counter to 1; the next leaves 0 and
            // shows the start image; after that the counter drops to -1 and is held at 0.
            loadCounter--;
            if (loadCounter > 0 || pressStart)
            {
                spriteBatch.Begin();
                if (pressStart)
                {
                    spriteBatch.Draw(pressStartTexture, Vector2.Zero, Color.White);
                }
                else
                {
                    spriteBatch.Draw(loadingTexture, Vector2.Zero, Color.White);
                }
                spriteBatch.End();
            }

            if (loadCounter > 1 && loadCounter <= 3)
            {
                LoadRest();
                loadCounter = 1;
                // LoadRest set pressStart, so the start image is drawn from the next frame on.
                camera.Reset();
            }

            if (loadCounter < 0)
            {
                loadCounter = 0;
            }

            if (loadCounter > 0 || pressStart)
            {
                return;
            }


            // The world, HUD and level titles are drawn into backBuffer, and bloom then supplies
            // the final image in finalBloom.
            GraphicsDevice.SetRenderTarget(this.backBuffer);
            GraphicsDevice.Clear(new Color(0, 30, 75));

            backDrop.Draw(gameTime.ElapsedGameTime);

            // The loop bounds draw only the level at currentLevel, even when more levels are
            // loaded.
            for (int i = currentLevel; i < levels.Count && i < currentLevel + 1; i++)
            {
                levels[i].Draw(gameTime.ElapsedGameTime);
            }

            starManager.Draw();

            pig.Draw(gameTime);

            particleManager.Draw();

            
			hud.Draw();

            // NonPremultiplied blending so each title's float alpha fades it correctly.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
            for (int i = levelTitles.Count - 1; i >= 0; i--)
            {
                levelTitles[i].Draw();
            }
            spriteBatch.End();

            GraphicsDevice.SetRenderTarget(null);
                        
            bloom.Draw(gameTime);
            

            // The bubble's first frame copies the bloomed scene into its own target once, then
            // clears the flag, so it keeps a still frame of the moment it appeared.
            if (dreamBubble != null)
            {
                if (dreamBubble.needsTexture)
                {
                    GraphicsDevice.SetRenderTarget(dreambubbleTarget);
                    spriteBatch.Begin();
                    spriteBatch.Draw(bloom.finalBloom, Vector2.Zero, Color.White);
                    spriteBatch.End();
                    GraphicsDevice.SetRenderTarget(null);

                    dreamBubble.needsTexture = false;
                }
            }

            spriteBatch.Begin();
            spriteBatch.Draw(bloom.finalBloom, Vector2.Zero, Color.White);
            spriteBatch.End();

            // Drawn after the bloomed scene so menus sit on top of it and are not bloomed.
            uiSystem.Draw();

            if (flashUp || flashDown)
            {
                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
                game.spriteBatch.Draw(game.white, new Rectangle(0, 0, 1280, 720), new Color(1f,1f,1f,flashAlpha));
                spriteBatch.End();
            }

            if (dreamBubble != null)
            {
                dreamBubble.Draw();
            }

            // Dims the screen with black at alpha 170 of 255 and centres each line by its measured
            // width; lines start at y 300, 50 apart, and the last one gets an extra 50, so with
            // six lines it lands at 600.
            if (pauseForTrial)
            {
                spriteBatch.Begin();
                spriteBatch.Draw(white, new Rectangle(0, 0, 1280, 720), new Color(0, 0, 0, 170));

                for (int i = 0; i < trialText.Count; i++)
                {
                    int pos = 300 + i * 50;


                    if (i == trialText.Count - 1)
                        pos += 50;

                    game.spriteBatch.DrawString(smallFont, trialText[i], new Vector2((1280/2) - smallFont.MeasureString(trialText[i]).X/2, pos), Color.White);
                }
                spriteBatch.End();
            }
            base.Draw(gameTime);
		}

        /// <summary>
        /// Writes one value per line, in the exact order loadData reads them: stars, top score,
        /// music flag, sfx flag, then one flag per unlockable.
        /// </summary>
        public void saveData()
        {
            IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication();
            IsolatedStorageFileStream rawStream = null;

            try
            {
                rawStream = isolatedStorageFile.OpenFile("data.pcf", System.IO.FileMode.OpenOrCreate);
                System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(rawStream);

                if (streamWriter != null)
                {
                    streamWriter.WriteLine(totalStars.ToString());
                    streamWriter.WriteLine(topScore.ToString());
                    streamWriter.WriteLine(musicOn.ToString());
                    streamWriter.WriteLine(sfxOn.ToString());

                    for (int i = 0; i < Unlockables.unlocked.Count; i++)
                    {
                        streamWriter.WriteLine(Unlockables.unlocked[i].ToString());
                    }
                    

                    streamWriter.Close();
                }

                // The writer and stream are closed on the success path; on failure the stream
                // alone is closed before the store is released.
                rawStream.Close();
            }
            catch (Exception exc)
            {
                if (rawStream != null)
                {
                    rawStream.Close();
                }
            }
            isolatedStorageFile.Dispose();
        }

        /// <summary>
        /// Reads data.pcf in saveData's order. A missing file is caught by the outer handler and
        /// changes nothing. A bad or short file is caught by the inner one, and fields parsed
        /// before the failure keep their new values.
        /// </summary>
        public void loadData()
        {
            IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication();

            try
            {
                IsolatedStorageFileStream rawStream = new IsolatedStorageFileStream("data.pcf", System.IO.FileMode.Open, isolatedStorageFile);

                try
                {
                    System.IO.StreamReader streamReader = new System.IO.StreamReader(rawStream);

                    totalStars = Int32.Parse(streamReader.ReadLine());
                    topScore = float.Parse(streamReader.ReadLine());
                    musicOn = bool.Parse(streamReader.ReadLine());
                    sfxOn = bool.Parse(streamReader.ReadLine());

                    // Reads one line per entry in the current unlockables list, so the list length
                    // must match what was saved.
                    for (int i = 0; i < Unlockables.unlocked.Count; i++)
                    {
                        Unlockables.unlocked[i] = bool.Parse(streamReader.ReadLine());
                    }

                    streamReader.Close();
                }
                catch (Exception exc)
                {
                    Console.Write(exc.ToString());
                    rawStream.Close();
                }
            }
           
            catch (Exception exc)
            {
                Console.Write(exc.Message);
            }
            isolatedStorageFile.Dispose();
        }

        /// <summary>
        /// Saves the level geometry and pig state so an unfinished run can resume. If the game is
        /// in the main menu or game over, the file is deleted so no stale run is restored.
        /// </summary>
        public void saveState()
        {
            IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication();
            IsolatedStorageFileStream rawStream = null;

            try
            {
                if (uiSystem.inMainMenu || uiSystem.inGameOver)
                {
                    isolatedStorageFile.DeleteFile("state.pcf");
                    isolatedStorageFile.Dispose();
                    return;
                }

                rawStream = isolatedStorageFile.OpenFile("state.pcf", System.IO.FileMode.OpenOrCreate);
                System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(rawStream);

                if (streamWriter != null)
                {
                    // Per level: a "level" marker, endOfLevel, nextLevelPoint, the sign position's
                    // X, Y and Z, startOfLevel, the segment count, then six coordinates per
                    // segment, start before end.
                    for (int i = 0; i < levels.Count; i++)
                    {
                        streamWriter.WriteLine("level");
                        streamWriter.WriteLine(levels[i].endOfLevel);
                        streamWriter.WriteLine(levels[i].nextLevelPoint);
                        streamWriter.WriteLine(levels[i].signPosition.X);
                        streamWriter.WriteLine(levels[i].signPosition.Y);
                        streamWriter.WriteLine(levels[i].signPosition.Z);
                        streamWriter.WriteLine(levels[i].startOfLevel);

                        streamWriter.WriteLine(levels[i].segments.Count);
                        for (int j = 0; j < levels[i].segments.Count; j++)
                        {
                            streamWriter.WriteLine(levels[i].segments[j].start.X);
                            streamWriter.WriteLine(levels[i].segments[j].start.Y);
                            streamWriter.WriteLine(levels[i].segments[j].start.Z);
                            streamWriter.WriteLine(levels[i].segments[j].end.X);
                            streamWriter.WriteLine(levels[i].segments[j].end.Y);
                            streamWriter.WriteLine(levels[i].segments[j].end.Z);
                        }

                    }

                    // The "pig" marker ends the level loop in loadState, and the 22 pig values
                    // that follow must stay in the same order as the reads there.
                    streamWriter.WriteLine("pig");

                    streamWriter.WriteLine(pig.boostRecharge);
                    streamWriter.WriteLine(pig.glideRecharge);
                    streamWriter.WriteLine(pig.glideTime);
                    streamWriter.WriteLine(pig.lastSegment);
                    streamWriter.WriteLine(pig.magnetRecharge);
                    streamWriter.WriteLine(pig.magnetTime);
                    streamWriter.WriteLine(pig.maxTime);
                    streamWriter.WriteLine(pig.minHeight);
                    streamWriter.WriteLine(pig.position.X);
                    streamWriter.WriteLine(pig.position.Y);
                    streamWriter.WriteLine(pig.position.Z);
                    streamWriter.WriteLine(pig.radius);
                    streamWriter.WriteLine(pig.score);
                    streamWriter.WriteLine(pig.scoreMultiplier);
                    streamWriter.WriteLine(pig.starCount);
                    streamWriter.WriteLine(pig.starRadius);
                    streamWriter.WriteLine(pig.timeAvailable);
                    streamWriter.WriteLine(pig.timeInAir);
                    streamWriter.WriteLine(pig.velocity.X);
                    streamWriter.WriteLine(pig.velocity.Y);
                    streamWriter.WriteLine(pig.velocity.Z);
                    streamWriter.WriteLine(pig.islandCount);

                    streamWriter.Close();
                }

                rawStream.Close();
            }
            catch (Exception exc)
            {
                if (rawStream != null)
                {
                    rawStream.Close();
                }
            }
            isolatedStorageFile.Dispose();
        }

        /// <summary>
        /// Rebuilds the run written by saveState. A missing file is caught by the outer handler,
        /// leaving Reset's fresh run. A parse failure partway through is caught by the inner
        /// handler, which calls Reset again, since levels were already cleared and may be
        /// half-filled.
        /// </summary>
        public void loadState()
        {
            IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication();

            try
            {
                IsolatedStorageFileStream rawStream = new IsolatedStorageFileStream("state.pcf", System.IO.FileMode.Open, isolatedStorageFile);

                try
                {
                    System.IO.StreamReader streamReader = new System.IO.StreamReader(rawStream);

                    string label = streamReader.ReadLine();
                    levels.Clear();
                    // Any label other than "level", such as the "pig" marker, ends level reading.
                    while (label == "level")
                    {
                        Level newLevel = new Level(false);

                        newLevel.endOfLevel = float.Parse(streamReader.ReadLine());
                        newLevel.nextLevelPoint = float.Parse(streamReader.ReadLine());
                        newLevel.signPosition.X = float.Parse(streamReader.ReadLine());
                        newLevel.signPosition.Y = float.Parse(streamReader.ReadLine());
                        newLevel.signPosition.Z = float.Parse(streamReader.ReadLine());
                        newLevel.startOfLevel = float.Parse(streamReader.ReadLine());

                        int segCount = Int32.Parse(streamReader.ReadLine());

                        for (int i = 0; i < segCount; i++)
                        {
                            LineSegment seg = new LineSegment();
                            seg.start.X = float.Parse(streamReader.ReadLine());
                            seg.start.Y = float.Parse(streamReader.ReadLine());
                            seg.start.Z = float.Parse(streamReader.ReadLine());
                            seg.end.X = float.Parse(streamReader.ReadLine());
                            seg.end.Y = float.Parse(streamReader.ReadLine());
                            seg.end.Z = float.Parse(streamReader.ReadLine());
                            seg.Calculate();
                            newLevel.segments.Add(seg);
                            // Nodes are each segment's start plus, after the loop, the last
                            // segment's end, so n segments give n + 1 nodes; a count of 0 makes
                            // the index -1 and throws into the Reset handler.
                            newLevel.nodes.Add(seg.start);
                        }
                        newLevel.nodes.Add(newLevel.segments[segCount - 1].end);
                        // A level counts as fully generated when its recorded end equals the X of
                        // its last node.
                        newLevel.doneGenerating = newLevel.endOfLevel == newLevel.nodes[newLevel.nodes.Count - 1].X;

                        // Rebuilds the level's geometry from the restored nodes.
                        newLevel.addToMesh(ref newLevel.nodes);

                        levels.Add(newLevel);
                        label = streamReader.ReadLine();
                    }

                    pig = new Pig();

                    pig.boostRecharge = float.Parse(streamReader.ReadLine());
                    pig.glideRecharge = float.Parse(streamReader.ReadLine());
                    pig.glideTime = float.Parse(streamReader.ReadLine());
                    pig.lastSegment = Int32.Parse(streamReader.ReadLine());
                    pig.magnetRecharge = float.Parse(streamReader.ReadLine());
                    pig.magnetTime = float.Parse(streamReader.ReadLine());
                    pig.maxTime = float.Parse(streamReader.ReadLine());
                    pig.minHeight = float.Parse(streamReader.ReadLine());
                    pig.position.X = float.Parse(streamReader.ReadLine());
                    pig.position.Y = float.Parse(streamReader.ReadLine());
                    pig.position.Z = float.Parse(streamReader.ReadLine());
                    pig.radius = float.Parse(streamReader.ReadLine());
                    pig.score = float.Parse(streamReader.ReadLine());
                    pig.scoreMultiplier = Int32.Parse(streamReader.ReadLine());
                    pig.starCount = Int32.Parse(streamReader.ReadLine());
                    pig.starRadius = float.Parse(streamReader.ReadLine());
                    pig.timeAvailable = float.Parse(streamReader.ReadLine());
                    pig.timeInAir = float.Parse(streamReader.ReadLine());
                    pig.velocity.X = float.Parse(streamReader.ReadLine());
                    pig.velocity.Y = float.Parse(streamReader.ReadLine());
                    pig.velocity.Z = float.Parse(streamReader.ReadLine());
                    pig.islandCount = Int32.Parse(streamReader.ReadLine());
                    // lastX is not saved, so it is set to the restored position.
                    pig.lastX = pig.position.X;

                    // Makes Update skip the main menu and open the restored run paused.
                    wantPause = true;

                    streamReader.Close();
                }
                catch (Exception exc)
                {
                    Console.Write(exc.ToString());
                    rawStream.Close();
                    Reset();

                }
            }
            catch (Exception exc)
            {
            }
            isolatedStorageFile.Dispose();
        }

	}

    /// <summary>
    /// Animated caption that spins in from below-right to the screen centre, holds, fades and then
    /// removes itself from Game1.game.levelTitles.
    /// </summary>
    public class LevelTitle
    {
        Vector2 position;
        Vector2 step;
        float rotation;
        float scale;
        string text;
        float alpha;

        float time;

        public LevelTitle(string txt)
        {
            text = txt;
            position = new Vector2(1000, 800);
            // The full move from the start point to the centre, covered in about one second
            // because Update scales it by elapsed time.
            step = new Vector2(640, 450) - position;
        }

        public void Update(GameTime gameTime)
        {
            time += (float)gameTime.ElapsedGameTime.TotalSeconds;

            // In the first second the title moves toward the centre, turns about one full turn
            // (6.28 rad), and alpha and scale grow from 0 to about 1.
            if (time <= 1)
            {
                position += step * (float)gameTime.ElapsedGameTime.TotalSeconds;
                rotation += 6.28f * (float)gameTime.ElapsedGameTime.TotalSeconds;
                alpha += (float)gameTime.ElapsedGameTime.TotalSeconds;
                scale += (float)gameTime.ElapsedGameTime.TotalSeconds;
                return;
            }

            // From 1 to 4 seconds it is pinned at the centre, fully opaque and at a full turn,
            // correcting drift left by frame timing.
            if (time <= 4)
            {
                position = new Vector2(640, 450);
                alpha = 1;
                rotation = 6.28f;
                return;
            }

            // From 4 to 5 seconds alpha falls by about 1, fading it out.
            if (time <= 5)
            {
                alpha -= (float)gameTime.ElapsedGameTime.TotalSeconds;
                return;
            }

            // Removes itself from the shared list, which is why Game1 iterates that list
            // backwards.
            Game1.game.levelTitles.Remove(this);

        }

        public void Draw()
        {
            // The origin is half the measured text size, so the text rotates and scales about its
            // centre.
            Game1.game.spriteBatch.DrawString(Game1.game.font, text, position, new Color(1,1,1,alpha),
                rotation, Game1.game.font.MeasureString(text) / 2, scale, SpriteEffects.None, 0);
        }
    }
}
