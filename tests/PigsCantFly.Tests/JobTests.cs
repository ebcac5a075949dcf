// One test a job of ../shared/JOBS.md, through the real game as Program starts it, driven by the
// virtual pad. Everything runs in trial, as a player here plays, except the upgrade shop (J14).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Media;
using PigsCantFly;
using Xunit;

/// <summary>
/// Every test here shares the one GameFixture, and xUnit runs a collection's tests one at a time.
/// The game and its statics carry over from test to test, so each test first puts the game where it
/// needs it, through MainMenu, StartRun or Aloft.
/// </summary>
[Collection("Game")]
public class JobTests
{
    readonly GameFixture f;
    /// <summary>
    /// Both are read anew on each use, because MainMenu and Restart replace uiSystem. Inside f.Get
    /// or f.Do they are read on the game thread.
    /// </summary>
    Game1 game { get { return f.Game; } }
    UISystem ui { get { return f.Game.uiSystem; } }

    /// <summary>
    /// xUnit makes a new instance for each test, so this runs before every test.
    /// </summary>
    public JobTests(GameFixture fixture)
    {
        f = fixture;
        // Turns music and sounds back on, because J10 leaves sounds off and J16 turns music off
        // for a while.
        f.Do(() => { game.musicOn = true; game.sfxOn = true; });
    }

    int MenuItem()
    {
        // currentMenuItem is private, so it is read by reflection, on the game thread like every
        // read of the game.
        return f.Get(() => GameFixture.Field<int>(ui, "currentMenuItem"));
    }

    List<TextButton> MainButtons()
    {
        return f.Get(() => GameFixture.Field<List<TextButton>>(ui, "mainMenuButtons"));
    }

    /// <summary>
    /// Moves the menu selection to the entry with this text.
    /// </summary>
    void Select(string text)
    {
        // The loop below only presses down. It reaches any entry because the menu wraps from the
        // last entry to the first, as J02 shows.
        int target = MainButtons().FindIndex(b => b.text == text);
        while (MenuItem() != target)
            f.Press("DPadDown");
    }

    [Fact]
    public void J01_StartShowsPressStartThenTheMainMenuWithItsSong()
    {
        // These were recorded once in the fixture's constructor, before any test ran. Each one
        // reads from whatever state the first start left.
        Assert.True(f.PressStartBeforeStart);
        Assert.True(f.NoMenuBeforeStart);
        Assert.True(f.MainMenuAfterStart);
        Assert.True(f.MenuSongAfterStart);
    }

    [Fact]
    public void J02_MainMenuMovesWrapsAndActivates()
    {
        f.MainMenu();
        Assert.Equal(new[] { "Play Game", "Buy Upgrades", "Options", "Help", "Buy Game!", "Quit to Dash" },
            MainButtons().Select(b => b.text).ToArray());
        // Traced from entry 0: down gives 1, up twice gives 0 and then wraps to 5, and down wraps
        // back to 0.
        f.Press("DPadDown");
        Assert.Equal(1, MenuItem());
        f.Press("DPadUp");
        f.Press("DPadUp");
        Assert.Equal(5, MenuItem());
        f.Press("DPadDown");
        Assert.Equal(0, MenuItem());

        // Two downs from 0 land on entry 2, Options, and A opens it.
        f.Press("DPadDown");
        f.Press("DPadDown");
        f.Press("A");
        Assert.True(f.Get(() => GameFixture.Field<bool>(ui, "inOptions")));
    }

    [Fact]
    public void J03_PlayGameStartsARunThatScoresAndCollectsStars()
    {
        f.MainMenu();
        f.Press("A");
        // Just after A, the run has not begun yet; the flash is still up or down.
        Assert.True(f.Get(() => game.flashUp || game.flashDown));
        f.WaitFor(() => !ui.inMainMenu);
        Assert.True(f.Get(() => MediaPlayer.Queue.ActiveSong == SoundManager.gameMusic));
        Assert.True(f.Get(() => game.levels.Count == 1 && game.levels[0].levelTexture != null));
        // the ground's texture coordinates are turned by the texture's rotation, keeping lengths
        // and right angles
        Vector2[] turned = f.Get(() =>
        {
            // The rotation is set to 0.5 only for these two calls and is restored after them, so
            // the running level draws as before.
            Level level = game.levels[0];
            float rotation = level.textureRotation;
            level.textureRotation = 0.5f;
            Vector2[] result = { (Vector2)GameFixture.Call(level, "rotateUV", Vector2.UnitX), (Vector2)GameFixture.Call(level, "rotateUV", Vector2.UnitY) };
            level.textureRotation = rotation;
            return result;
        });
        // The turned unit Y keeps length 1, and a dot product of 0 with the turned unit X means
        // the right angle is kept.
        Assert.Equal(1f, turned[1].Length(), 4);
        Assert.Equal(0f, Vector2.Dot(turned[0], turned[1]), 4);

        float startX = f.Get(() => game.pig.position.X);
        // The pig moves on its own through the game's loop; 1000 units along, it must have scored.
        f.WaitFor(() => game.pig.position.X > startX + 1000);
        Assert.True(f.Get(() => game.pig.score > 0));

        // With the game's updates stopped, the star manager updates only when the test calls it,
        // one sixtieth of a second at a time.
        f.Freeze();
        int stars = f.Get(() => game.pig.starCount);
        f.Do(() =>
        {
            game.starManager.stars.Insert(0, new Star(game.pig.position, 1));
            GameFixture.Call(game.starManager, "Update", TimeSpan.FromSeconds(1 / 60.0));
        });
        // The star set at the pig's position is picked up in one update, and the count rises by 1.
        // The next star, made with 3, raises it by 3 more, to stars + 4.
        Assert.Equal(stars + 1, f.Get(() => game.pig.starCount));
        f.Do(() =>
        {
            game.starManager.stars.Insert(0, new Star(game.pig.position, 3));
            GameFixture.Call(game.starManager, "Update", TimeSpan.FromSeconds(1 / 60.0));
        });
        Assert.Equal(stars + 4, f.Get(() => game.pig.starCount));
    }

    /// <summary>
    /// Puts the frozen pig high above a downhill part of the first island.
    /// </summary>
    LineSegment Aloft()
    {
        // A fresh run is started and then frozen, so only the pig updates called below move it.
        f.StartRun();
        f.Freeze();
        return f.Get(() =>
        {
            Pig pig = game.pig;
            List<LineSegment> segments = game.levels[0].segments;
            // The search starts at segment 5 and takes the first segment whose direction falls by
            // more than 0.3 in Y, that is, a downhill one.
            int i = segments.FindIndex(5, s => s.dir.Y < -0.3f);
            LineSegment seg = segments[i];
            // The pig goes 3000 units above that segment's midpoint, moving flat at 1000 to the
            // right.
            pig.position = (seg.start + seg.end) / 2 + new Vector3(0, 3000, 0);
            pig.velocity = new Vector3(1000, 0, 0);
            pig.lastSegment = i;
            // One update of a sixtieth of a second, so the test starts from a state the pig itself
            // has settled.
            pig.Update(GameFixture.Step());
            return seg;
        });
    }

    [Fact]
    public void J04_HoldingADivesAndShoulderTapsLiftLessEachTime()
    {
        Aloft();
        // The vertical speed is zeroed and one sixtieth-second step is run. Only gravity acts
        // then, and it gives -33.
        float plain = f.Get(() => { game.pig.velocity.Y = 0; game.pig.Update(GameFixture.Step()); return game.pig.velocity.Y; });
        // The pad is held while the game is frozen. The frames let the game's input see A down
        // before the pig's update reads it.
        f.Pad.Down("A");
        f.Frames();
        float diving = f.Get(() => { game.pig.velocity.Y = 0; game.pig.Update(GameFixture.Step()); return game.pig.velocity.Y; });
        f.Pad.Up("A");
        Assert.Equal(-33f, plain, 3);
        // Holding A makes gravity 3.5 times as strong: -33 × 3.5 = -115.5 per step.
        Assert.Equal(-33f * 3.5f, diving, 3);

        f.Pad.Down("RightShoulder");
        f.Frames();
        float[] lifts = f.Get(() =>
        {
            float[] result = new float[2];
            for (int i = 0; i < 2; i++)
            {
                // An empty GamePadState as the last state makes each call see the shoulder as
                // newly pressed, so both calls count as taps.
                game.lastState = new Microsoft.Xna.Framework.Input.GamePadState();
                float before = game.pig.velocity.Y;
                game.pig.updateShakeFlap();
                result[i] = game.pig.velocity.Y - before;
            }
            return result;
        });
        f.Pad.Up("RightShoulder");
        Assert.Equal(200f, lifts[0], 3);
        // The first tap lifts by 200 and the second by 170; each tap lifts less than the one
        // before.
        Assert.Equal(170f, lifts[1], 3);
    }

    [Fact]
    public void J05_LandingAlongTheSlopeRaisesTheMultiplierAndAcrossItResetsIt()
    {
        LineSegment seg = Aloft();
        f.Do(() =>
        {
            Pig pig = game.pig;
            // A second in the air makes the contact below count as landing from a flight.
            pig.timeInAir = 1;
            pig.position = (seg.start + seg.end) / 2 + new Vector3(0, 1, 0);
            // The pig touches the ground 1 unit above the midpoint, moving along the slope at
            // 1000.
            pig.velocity = seg.dir * 1000;
            pig.Update(GameFixture.Step());
        });
        Assert.Equal(2, f.Get(() => game.pig.scoreMultiplier));
        // Landing along the slope also speeds the pig up, from 1000 to over 1200.
        Assert.True(f.Get(() => game.pig.velocity.Length()) > 1200);

        f.Do(() =>
        {
            Pig pig = game.pig;
            // The pig is first lifted 3000 and updated, so that it is airborne again before the
            // second landing.
            pig.position.Y += 3000;
            pig.Update(GameFixture.Step());
            pig.scoreMultiplier = 3;
            pig.position = (seg.start + seg.end) / 2 + new Vector3(0, 1, 0);
            // The pig lands straight down, across the slope, with multiplier 3; the multiplier
            // drops back to 1.
            pig.velocity = new Vector3(0, -1000, 0);
            pig.Update(GameFixture.Step());
        });
        Assert.Equal(1, f.Get(() => game.pig.scoreMultiplier));
    }

    [Fact]
    public void J06_TheNightDrainsOnTheGroundGrowsInTheAirAndItsEndEndsTheRun()
    {
        LineSegment seg = Aloft();
        float inAir = f.Get(() => { game.pig.timeAvailable = 10; game.pig.Update(GameFixture.Step(1)); return game.pig.timeAvailable; });
        // The pig spends one second in the air and time grows from 10 to 10.25: a quarter second
        // for each second in the air.
        Assert.Equal(10.25f, inAir, 3);

        float onGround = f.Get(() =>
        {
            Pig pig = game.pig;
            pig.position = (seg.start + seg.end) / 2;
            pig.velocity = seg.dir * 500;
            pig.timeInAir = 0;
            pig.timeAvailable = 10;
            // Half a second on the ground, moving along the slope, takes 10 down to 9.5, one
            // second of time for each second.
            pig.Update(GameFixture.Step(0.5));
            return pig.timeAvailable;
        });
        Assert.Equal(9.5f, onGround, 3);

        // At a tenth of the maximum time, the next update starts the warning sound.
        f.Do(() => game.pig.timeAvailable = game.pig.maxTime * 0.1f);
        f.Do(() => game.pig.Update(GameFixture.Step()));
        Assert.Equal(SoundState.Playing, f.Get(() => SoundManager.timeWarning.State));

        // With no time left, the freeze is lifted so that the game's own loop ends the run and
        // stops the warning.
        f.Do(() => { game.pig.timeAvailable = 0; game.pressStart = false; });
        f.WaitFor(() => ui.inGameOver);
        Assert.NotEqual(SoundState.Playing, f.Get(() => SoundManager.timeWarning.State));
    }

    /// <summary>
    /// Grows the first island up to its end slope, as the pig reaching each new end would (on the
    /// game thread).
    /// </summary>
    Level FinishFirstIsland()
    {
        // Runs inside f.Do, on the game thread. Each pass puts the pig at the last node, so the
        // level grows one more piece, until it reports it is done.
        Level level = game.levels[0];
        while (!level.doneGenerating)
        {
            game.pig.position.X = level.nodes[level.nodes.Count - 1].X;
            level.Update();
        }
        return level;
    }

    [Fact]
    public void J07_PastTheNextLevelPointTheNextIslandComesWithItsTitle()
    {
        Aloft();
        f.Do(() =>
        {
            Level level = FinishFirstIsland();
            // The pig goes 100 past the point where the next island is made, high up with full
            // time, and the game's loop is let run.
            game.pig.position = new Vector3(level.nextLevelPoint + 100, 5000, 0);
            game.pig.velocity = new Vector3(100, 0, 0);
            game.pig.timeAvailable = game.pig.maxTime;
            game.pressStart = false;
        });
        f.WaitFor(() => game.levels.Count == 2);
        f.Freeze();
        Assert.Equal(2, f.Get(() => game.levelsCount));

        f.Do(() =>
        {
            Pig pig = game.pig;
            List<LineSegment> first = game.levels[0].segments;
            // The pig goes 10 past the first island's last segment, still in the air. The titles
            // are cleared so the new title is at index 0.
            pig.position = new Vector3(first[first.Count - 1].end.X + 10, 5000, 0);
            pig.timeInAir = 1;
            game.levelTitles.Clear();
            pig.Update(GameFixture.Step());
        });
        // Reaching the second island raised the maximum time to 13.
        Assert.Equal(13f, f.Get(() => game.pig.maxTime));
        string title = f.Get(() => GameFixture.Field<string>(game.levelTitles[0], "text"));
        Assert.StartsWith("Level 2\nLength: ", title);

        f.Do(() =>
        {
            Level second = game.levels[1];
            // The pig is put just above the end of the second island's fourth segment. The trial
            // pause is cleared so the run goes on, and the first island is dropped.
            game.pig.position = new Vector3(second.segments[3].end.X, second.segments[3].end.Y + 5, 0);
            game.pauseForTrial = false;
            game.pressStart = false;
        });
        f.WaitFor(() => game.levels.Count == 1);
    }

    [Fact]
    public void J08_StartPausesTheRunStartOrReturnResumesAndEndGameEndsIt()
    {
        f.StartRun();
        // Hold, not Press: the run and the paused screen take only a held Start as one press.
        f.Hold("Start");
        Assert.True(f.Get(() => ui.inPaused));
        float x = f.Get(() => game.pig.position.X);
        f.Frames();
        // While paused, frames pass and the pig does not move.
        Assert.Equal(x, f.Get(() => game.pig.position.X));
        f.Hold("Start");
        Assert.False(f.Get(() => ui.inPaused));

        f.Hold("Start");
        // A on the paused screen's first entry resumes the run.
        f.Press("A");
        Assert.False(f.Get(() => ui.inPaused));

        f.Hold("Start");
        // One down moves to End Game, and A ends the run.
        f.Press("DPadDown");
        f.Press("A");
        Assert.True(f.Get(() => ui.inGameOver));
    }

    [Fact]
    public void J09_GameOverKeepsTheTopScoreAndTheStarsThenPlaysAgainOrReturns()
    {
        f.StartRun();
        int total = f.Get(() => game.totalStars);
        f.Do(() =>
        {
            // The top score of 10 is below the run's 1000, so the game over replaces it with 1000.
            game.topScore = 10;
            game.pig.score = 1000;
            game.pig.starCount = 7;
            game.pig.timeAvailable = 0;
        });
        f.WaitFor(() => ui.inGameOver);
        Assert.Equal(1000f, f.Get(() => game.topScore), 0);
        // The run's 7 stars are added to the saved total.
        Assert.Equal(total + 7, f.Get(() => game.totalStars));
        Assert.NotNull(f.Get(() => game.dreamBubble));

        // On the game over screen, A plays again, and the run starts without the main menu.
        f.Press("A");
        f.WaitFor(() => !ui.inGameOver && !game.flashUp);
        Assert.False(f.Get(() => ui.inMainMenu));

        f.Do(() => game.pig.timeAvailable = 0);
        f.WaitFor(() => ui.inGameOver);
        // Start on the game over screen goes to the main menu, with the menu song.
        f.Press("Start");
        Assert.True(f.Get(() => ui.inMainMenu));
        Assert.True(f.Get(() => MediaPlayer.Queue.ActiveSong == SoundManager.menuMusic));
    }

    [Fact]
    public void J10_OptionsToggleMusicAndSounds()
    {
        f.MainMenu();
        Select("Options");
        f.Press("A");
        // Options opens on entry 0, the music switch.
        Assert.Equal(0, MenuItem());
        f.Press("A");
        Assert.False(f.Get(() => game.musicOn));
        // Music off stops the media player, and turning it on again plays it.
        Assert.Equal(MediaState.Stopped, f.Get(() => MediaPlayer.State));
        f.Press("A");
        Assert.True(f.Get(() => game.musicOn));
        Assert.Equal(MediaState.Playing, f.Get(() => MediaPlayer.State));

        // The next entry turns sounds off. The constructor of the next test turns them back on.
        f.Press("DPadDown");
        f.Press("A");
        Assert.False(f.Get(() => game.sfxOn));
        f.Press("B");
        Assert.False(f.Get(() => GameFixture.Field<bool>(ui, "inOptions")));
    }

    [Fact]
    public void J11_HelpShowsAndBReturns()
    {
        f.MainMenu();
        Select("Help");
        f.Press("A");
        Assert.True(f.Get(() => GameFixture.Field<bool>(ui, "inHelp")));
        f.Press("B");
        Assert.False(f.Get(() => GameFixture.Field<bool>(ui, "inHelp")));
        Assert.True(f.Get(() => ui.inMainMenu));
    }

    [Fact]
    public void J12_TrialOffersTheGameInTheShopAndPastTheFirstIsland()
    {
        // Nothing in the program clears isTrialMode, so the guide reports a trial here.
        Assert.True(Guide.IsTrialMode);
        f.MainMenu();
        Select("Buy Upgrades");
        f.Press("A");
        // In the trial, Buy Upgrades shows the offer to buy the game instead of the shop.
        Assert.True(f.Get(() => GameFixture.Field<bool>(ui, "pauseForTrial")));
        f.Press("B");
        Assert.False(f.Get(() => GameFixture.Field<bool>(ui, "pauseForTrial")));
        // A on the same entry brings the offer back. X also closes it, and the shop does not open.
        f.Press("A");
        f.Press("X");
        Assert.False(f.Get(() => GameFixture.Field<bool>(ui, "pauseForTrial")));
        Assert.False(f.Get(() => GameFixture.Field<bool>(ui, "inUpgrade")));

        // Both answers to the offer at the end of the first island are tried, each in a fresh run;
        // either one ends the run in game over.
        foreach (string answer in new[] { "X", "B" })
        {
            Aloft();
            f.Do(() =>
            {
                List<LineSegment> first = game.levels[0].segments;
                game.pig.position = new Vector3(first[first.Count - 1].end.X + 10, 5000, 0);
                game.pig.timeInAir = 1;
                game.pressStart = false;
            });
            f.WaitFor(() => game.pauseForTrial);
            f.Press(answer);
            f.WaitFor(() => ui.inGameOver && !game.pauseForTrial);
        }
        // The offer bought nothing, so the game is still a trial.
        Assert.True(Guide.IsTrialMode);
    }

    [Fact]
    public void J13_BuyGameOpensTheMarketplaceAndStaysInTrial()
    {
        f.MainMenu();
        Select("Buy Game!");
        f.Press("A");
        f.Frames();
        // ShowMarketplace only prints, so the game stays a trial and Buy Game! stays in the menu.
        Assert.True(Guide.IsTrialMode);
        Assert.Contains("Buy Game!", MainButtons().Select(b => b.text));
    }

    [Fact]
    public void J14_TheFullVersionsShopBuysUpgradesWithStars()
    {
        // With a type as target, SetField writes the static field. The finally block puts the
        // trial back and clears all nine unlocks, so later tests start locked.
        GameFixture.SetField(typeof(Guide), "isTrialMode", false);
        try
        {
            f.MainMenu();
            Assert.DoesNotContain("Buy Game!", MainButtons().Select(b => b.text));
            Select("Buy Upgrades");
            f.Press("A");
            Assert.True(f.Get(() => GameFixture.Field<bool>(ui, "inUpgrade")));
            Assert.Equal(0, MenuItem());

            // With 300 stars the first upgrade is not bought and nothing is taken. With 301 it is
            // bought and 1 star is left: it costs 300, and the buy needs more than that.
            f.Do(() => game.totalStars = 300);
            f.Press("A");
            Assert.False(f.Get(() => Unlockables.unlocked[0]));
            Assert.Equal(300, f.Get(() => game.totalStars));
            f.Do(() => game.totalStars = 301);
            f.Press("A");
            Assert.True(f.Get(() => Unlockables.unlocked[0]));
            Assert.Equal(1, f.Get(() => game.totalStars));

            // The shop is a grid three wide: right goes from 0 to 1, and down goes from 1 to 4. Up
            // twice goes 4 to 1, then wraps to 7, and left goes to 6.
            f.Press("DPadRight");
            Assert.Equal(1, MenuItem());
            f.Press("DPadDown");
            Assert.Equal(4, MenuItem());
            f.Press("DPadUp");
            f.Press("DPadUp");
            Assert.Equal(7, MenuItem());
            f.Press("DPadLeft");
            f.Do(() => game.totalStars = 5000);
            f.Press("A");
            Assert.True(f.Get(() => Unlockables.unlocked[6]));
            // Upgrade 6 costs 400: 5000 - 400 = 4600.
            Assert.Equal(4600, f.Get(() => game.totalStars));

            f.Press("B");
            Assert.False(f.Get(() => GameFixture.Field<bool>(ui, "inUpgrade")));
        }
        finally
        {
            GameFixture.SetField(typeof(Guide), "isTrialMode", true);
            f.Do(() => { for (int i = 0; i < 9; i++) Unlockables.unlocked[i] = false; });
        }
    }

    [Fact]
    public void J15_UnlockedPowerUpsBoostGlideAndPullStars()
    {
        Aloft();
        try
        {
            // No power-up is unlocked yet, so boost leaves the 1000 speed that Aloft set.
            f.Do(() => game.pig.boost());
            Assert.Equal(1000f, f.Get(() => game.pig.velocity.X), 1);

            f.Do(() => { Unlockables.unlocked[1] = true; Unlockables.unlocked[3] = true; Unlockables.unlocked[6] = true; });
            Vector3 boosted = f.Get(() => { game.pig.boost(); return game.pig.velocity; });
            // With the unlock, boost takes the speed to about 2000 and sets a 20 second recharge.
            Assert.InRange(boosted.Length(), 1999f, 2002f);
            Assert.Equal(20f, f.Get(() => game.pig.boostRecharge));

            f.Do(() => game.pig.glide());
            Assert.Equal(3f, f.Get(() => game.pig.glideTime));
            Assert.Equal(30f, f.Get(() => game.pig.glideRecharge));
            float glidingFall = f.Get(() => { game.pig.velocity.Y = 0; game.pig.Update(GameFixture.Step()); return game.pig.velocity.Y; });
            // While gliding, a step's fall is 0.4 of the plain -33.
            Assert.Equal(-33f * 0.4f, glidingFall, 3);
            float afterGlide = f.Get(() =>
            {
                // The glide is left with a hundredth of a second, which the next step uses up; the
                // step after it falls at the full -33 again.
                game.pig.glideTime = 0.01f;
                game.pig.Update(GameFixture.Step());
                game.pig.velocity.Y = 0;
                game.pig.Update(GameFixture.Step());
                return game.pig.velocity.Y;
            });
            Assert.Equal(-33f, afterGlide, 3);

            f.Do(() => { game.pig.magnet(); game.pig.Update(GameFixture.Step()); });
            // The magnet widens the star pickup radius from 250 by 500 and plays its loop. Once
            // its time runs out, the radius is 250 again.
            Assert.Equal(250f + 500f, f.Get(() => game.pig.starRadius));
            Assert.Equal(SoundState.Playing, f.Get(() => SoundManager.magnetLoop.State));
            f.Do(() => { game.pig.magnetTime = 0.01f; game.pig.Update(GameFixture.Step()); game.pig.Update(GameFixture.Step()); });
            Assert.Equal(250f, f.Get(() => game.pig.starRadius));
        }
        finally
        {
            // Clears all nine unlocks so later tests start without power-ups.
            f.Do(() => { for (int i = 0; i < 9; i++) Unlockables.unlocked[i] = false; });
        }
    }

    static string ReadStore(string name)
    {
        IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
        // Returns null when the file was never written or has been removed.
        if (!store.FileExists(name))
            return null;
        using (StreamReader reader = new StreamReader(store.OpenFile(name, FileMode.Open)))
            return reader.ReadToEnd();
    }

    void Exiting()
    {
        // OnExiting is protected, so it is called by reflection with the game as sender. This
        // saves as closing would, while the game keeps running.
        f.Do(() => GameFixture.Call(game, "OnExiting", game, new ExitingEventArgs()));
    }

    [Fact]
    public void J16_ExitSavesTheDataThatTheNextStartReadsAndOptionsShows()
    {
        f.MainMenu();
        try
        {
            f.Do(() =>
            {
                game.totalStars = 1234;
                game.topScore = 56.5f;
                game.musicOn = false;
                Unlockables.unlocked[4] = true;
            });
            Exiting();
            string[] lines = ReadStore("data.pcf").Split('\n').Select(l => l.Trim()).ToArray();
            // The expected lines are, in order: the stars, the top score, music off, sounds on,
            // and then unlocks 0 to 4, of which only 4 is set.
            Assert.Equal(new[] { "1234", "56.5", "False", "True", "False", "False", "False", "False", "True" }, lines.Take(9).ToArray());

            f.Do(() =>
            {
                game.totalStars = 0;
                game.topScore = 0;
                game.musicOn = true;
                Unlockables.unlocked[4] = false;
                // The values are cleared first so that only loadData can bring them back.
                game.loadData();
            });
            Assert.Equal(1234, f.Get(() => game.totalStars));
            Assert.Equal(56.5f, f.Get(() => game.topScore));
            Assert.False(f.Get(() => game.musicOn));
            Assert.True(f.Get(() => Unlockables.unlocked[4]));

            // The menu that Start makes after the settings are read shows them in Options.
            f.MainMenu();
            Select("Options");
            f.Press("A");
            Assert.Equal(new[] { "Music Off", "Sounds On" }, f.Get(() => GameFixture.Field<List<TextButton>>(ui, "optionsButtons").Take(2).Select(b => b.text).ToArray()));
            // With music off, the new menu does not start the song.
            Assert.NotEqual(MediaState.Playing, f.Get(() => MediaPlayer.State));
        }
        finally
        {
            f.Do(() => { game.musicOn = true; Unlockables.unlocked[4] = false; });
        }
    }

    [Fact]
    public void J17_ARunThatAnExitInterruptedComesBackPaused()
    {
        f.StartRun();
        // The pig is let run past 2000 so the saved state is a run well under way.
        f.WaitFor(() => game.pig.position.X > 2000);
        f.Freeze();
        var saved = f.Get(() => new { game.pig.score, game.pig.starCount, game.pig.scoreMultiplier, game.pig.timeAvailable, game.pig.position, ground = game.levels[0].segments.Select(g => g.end).ToList() });
        f.Do(() => game.pressStart = false);
        Exiting();
        Assert.NotNull(ReadStore("state.pcf"));

        Restart();
        Assert.False(f.Get(() => ui.inMainMenu));
        Assert.Equal(saved.starCount, f.Get(() => game.pig.starCount));
        Assert.Equal(saved.scoreMultiplier, f.Get(() => game.pig.scoreMultiplier));
        // The ranges leave room for the few updates between loading and the pause.
        Assert.InRange(f.Get(() => game.pig.score), saved.score, saved.score + 2);
        Assert.InRange(f.Get(() => game.pig.timeAvailable), saved.timeAvailable - 0.25f, saved.timeAvailable);
        Assert.InRange(f.Get(() => game.pig.position.X), saved.position.X, saved.position.X + 100);
        // The saved ground leads the island (its last two segments are remade when it grows on).
        int kept = saved.ground.Count - 2;
        Assert.Equal(saved.ground.Take(kept), f.Get(() => game.levels[0].segments.Take(kept).Select(g => g.end).ToList()));

        f.Press("A");
        Assert.False(f.Get(() => ui.inPaused));
        f.WaitFor(() => game.pig.position.X > saved.position.X + 200);
        // After 200 more units the score is still near the saved one: the run goes on from it.
        Assert.True(f.Get(() => game.pig.score) < saved.score + 10);

        // The island goes on growing from the saved ground's end.
        f.Freeze();
        float grown = f.Get(() =>
        {
            Level level = game.levels[0];
            game.pig.position.X = level.nodes[level.nodes.Count - 1].X;
            level.Update();
            return level.segments[level.segments.Count - 1].end.X;
        });
        // Growing the island from the last node must add more than 1000 units past the saved
        // ground's end.
        Assert.True(grown > saved.ground[saved.ground.Count - 1].X + 1000);

        // A run saved in the air near the end of a finished island: the island stays as it was
        // saved, and past its end come the trial's offer and the next island.
        f.Do(() =>
        {
            Level level = FinishFirstIsland();
            // The island is finished, and the pig is put 1500 units before its end, high up with
            // full time.
            game.pig.position = new Vector3(level.endOfLevel - 1500, 5000, 0);
            game.pig.velocity = new Vector3(100, 0, 0);
            game.pig.timeAvailable = game.pig.maxTime;
        });
        Exiting();
        Restart();
        float end = f.Get(() => game.levels[0].endOfLevel);
        Assert.True(f.Get(() => game.levels[0].doneGenerating));
        f.Press("A");
        // The wait also ends if the pig gets 3000 past the end, so that a missing trial pause
        // fails the checks below and does not time out.
        f.WaitFor(() => game.pauseForTrial || game.pig.position.X > end + 3000);
        // The loaded island did not grow: its last node is still at its end.
        Assert.Equal(end, f.Get(() => game.levels[0].nodes[game.levels[0].nodes.Count - 1].X));
        Assert.True(f.Get(() => game.pauseForTrial));
        Assert.True(f.Get(() => game.levels.Count == 2 && game.levels[1].nodes[0].X > end));

        f.MainMenu();
        Exiting();
        // Exiting from the main menu leaves no run, and state.pcf is removed.
        Assert.Null(ReadStore("state.pcf"));
    }

    /// <summary>
    /// The next start: LoadRest reads the state, then Start makes the menu, which opens paused.
    /// </summary>
    void Restart()
    {
        f.Do(() =>
        {
            // No menu and a reset game, as at a fresh start; then the saved state is read and the
            // press-start screen waits for Start.
            game.uiSystem = null;
            game.Reset();
            game.loadState();
            game.pressStart = true;
        });
        f.Hold("Start");
        f.WaitFor(() => ui != null && ui.inPaused);
    }

    [Fact]
    public void J18_QuitToDashAsksThenAExitsAndBReturns()
    {
        f.MainMenu();
        // From entry 0, up wraps to the last entry, Quit to Dash.
        f.Press("DPadUp");
        f.Press("A");
        Assert.True(f.Get(() => GameFixture.Field<bool>(ui, "inExit")));
        f.Press("B");
        Assert.False(f.Get(() => GameFixture.Field<bool>(ui, "inExit")));

        // A exits: the program itself, started as the README starts it, in a home of its own.
        string home = Path.Combine(Path.GetTempPath(), "pcf-home-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        string bin = AppContext.BaseDirectory;
        ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(bin, "PigsCantFly.dll") + "\"");
        start.WorkingDirectory = bin;
        start.RedirectStandardInput = true;
        start.Environment["HOME"] = home;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
        // The startup hook plugs a virtual pad into the child and feeds it the lines written to
        // its standard input.
        start.Environment["DOTNET_STARTUP_HOOKS"] = Path.Combine(bin, "VirtualPad.dll");
        f.Freeze();
        using (Process program = Process.Start(start))
        {
            try
            {
                // Start until the menu is surely up (the menu ignores Start), then Quit to Dash and A, A.
                program.StandardInput.Write("wait 10\npress Start\nwait 5\npress Start\nwait 5\npress Start\nwait 3\npress DPadUp\nwait 2\npress A\nwait 2\npress A\n");
                // Closing input ends the hook's reading loop; the commands already written still
                // run.
                program.StandardInput.Close();
                Assert.True(program.WaitForExit(90000), "the program did not exit");
                Assert.Equal(0, program.ExitCode);
            }
            finally
            {
                // A child that did not exit in time is killed, so it does not outlive the test.
                if (!program.HasExited)
                    program.Kill();
            }
        }
        // The exit saved exactly one data.pcf somewhere under the child's home.
        Assert.Single(Directory.GetFiles(home, "data.pcf", SearchOption.AllDirectories));
        Directory.Delete(home, true);
    }
}
