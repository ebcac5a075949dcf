// One real Game1 for the whole test run (the game keeps statics), running its own loop on its own
// thread as Program.Main runs it, with the virtual pad plugged in. Tests reach into the game only
// on the game thread, through a component that the loop updates.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using PigsCantFly;
using Xunit;

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameFixture>
{
}

public class GameFixture : IDisposable
{
    public Game1 Game;
    public VirtualPad Pad;
    Thread thread;
    Driver driver;

    // What the start showed (J1), seen once before any test runs.
    public bool PressStartBeforeStart;
    public bool NoMenuBeforeStart;
    public bool MainMenuAfterStart;
    public bool MenuSongAfterStart;

    class Driver : GameComponent
    {
        public ConcurrentQueue<Action> Work = new ConcurrentQueue<Action>();
        public int Updates;

        public Driver(Game game) : base(game)
        {
        }

        public override void Update(GameTime gameTime)
        {
            Updates++;
            Action action;
            while (Work.TryDequeue(out action))
                action();
        }
    }

    public GameFixture()
    {
        IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
        store.DeleteFile("data.pcf");
        store.DeleteFile("state.pcf");

        ManualResetEventSlim made = new ManualResetEventSlim();
        thread = new Thread(() =>
        {
            Game = new Game1();
            driver = new Driver(Game);
            Game.Components.Add(driver);
            made.Set();
            Game.Run();
        });
        thread.Start();
        made.Wait();
        Pad = VirtualPad.Attach();

        WaitFor(() => Game.pressStart, 60);
        PressStartBeforeStart = Get(() => Game.pressStart);
        NoMenuBeforeStart = Get(() => Game.uiSystem == null);
        Press("Start");
        WaitFor(() => Game.uiSystem != null);
        MainMenuAfterStart = Get(() => Game.uiSystem.inMainMenu);
        WaitFor(() => MediaPlayer.State == MediaState.Playing);
        MenuSongAfterStart = Get(() => MediaPlayer.Queue.ActiveSong == SoundManager.menuMusic);
    }

    public void Dispose()
    {
        Do(() => Game.Exit());
        thread.Join(TimeSpan.FromSeconds(20));
    }

    public T Get<T>(Func<T> read)
    {
        T result = default(T);
        Exception error = null;
        ManualResetEventSlim done = new ManualResetEventSlim();
        driver.Work.Enqueue(() =>
        {
            try { result = read(); }
            catch (Exception e) { error = e; }
            done.Set();
        });
        Assert.True(done.Wait(TimeSpan.FromSeconds(15)), "the game loop did not answer");
        if (error != null)
            throw new Exception("on the game thread", error);
        return result;
    }

    public void Do(Action action)
    {
        Get(() => { action(); return 0; });
    }

    public void WaitFor(Func<bool> condition, double seconds = 10)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!Get(condition))
        {
            Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out waiting for the game");
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Lets the game loop run a few updates and at least a tenth of a second.
    /// </summary>
    public void Frames(int count = 3)
    {
        int start = Get(() => driver.Updates);
        Stopwatch watch = Stopwatch.StartNew();
        WaitFor(() => driver.Updates >= start + count && watch.ElapsedMilliseconds >= 50);
    }

    /// <summary>
    /// Holds the button until the game has seen it down, then until it has seen it up: one or two
    /// frames, shorter than the menus' 0.4 s repeat even when the software renderer is slow.
    /// </summary>
    public void Press(string button)
    {
        Hold(button, 0);
    }

    /// <summary>
    /// Holds the button for some updates more, as long as a player's press, which the run and the
    /// paused screen take as one press of Start.
    /// </summary>
    public void Hold(string button, int updates = 8)
    {
        Buttons b = (Buttons)Enum.Parse(typeof(Buttons), button);
        Pad.Down(button);
        WaitFor(() => GamePad.GetState(PlayerIndex.One).IsButtonDown(b));
        if (updates > 0)
            Frames(updates);
        Pad.Up(button);
        WaitFor(() => GamePad.GetState(PlayerIndex.One).IsButtonUp(b));
        Frames(1);
    }

    /// <summary>
    /// Stops the game's own updates (the press-start screen only waits for Start), so that a test
    /// can step the pig itself.
    /// </summary>
    public void Freeze()
    {
        Do(() => Game.pressStart = true);
        Frames(1);
    }

    /// <summary>
    /// A fresh main menu, as Start makes it, with the menu song.
    /// </summary>
    public void MainMenu()
    {
        Do(() =>
        {
            Game.pressStart = false;
            Game.pauseForTrial = false;
            Game.flashUp = Game.flashDown = false;
            Game.uiSystem = new UISystem();
            SoundManager.UpdateMusic(true);
        });
        Frames();
    }

    /// <summary>
    /// A run started from the main menu's Play Game, once the flash has passed.
    /// </summary>
    public void StartRun()
    {
        MainMenu();
        Press("A");
        WaitFor(() => !Game.uiSystem.inMainMenu && !Game.flashUp);
    }

    public static T Field<T>(object target, string name)
    {
        Type type = target as Type ?? target.GetType();
        FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        return (T)field.GetValue(target is Type ? null : target);
    }

    public static void SetField(object target, string name, object value)
    {
        Type type = target as Type ?? target.GetType();
        FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        field.SetValue(target is Type ? null : target, value);
    }

    public static object Call(object target, string name, params object[] args)
    {
        Type type = target as Type ?? target.GetType();
        MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        return method.Invoke(target is Type ? null : target, args);
    }

    public static GameTime Step(double seconds = 1 / 60.0)
    {
        return new GameTime(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(seconds));
    }
}
