/*
 * Stand-in for a game pad, a device that these machines do not have. It is a virtual game
 * controller on SDL's virtual joystick, inside the same libSDL2 that MonoGame loaded, so the game's
 * GamePad.GetState sees it as the first pad. Buttons are pressed by lines of text (standard input,
 * or Run from a test):
 *   press <Button>    down, held for a fifth of a second and until the game's event pump has
 *                     seen it down, then up
 *   down <Button>     held until "up"
 *   up <Button>
 *   wait <seconds>
 * with MonoGame's Buttons names (A, B, X, Y, Back, Start, LeftShoulder, RightShoulder, DPadUp,
 * DPadDown, DPadLeft, DPadRight, ...).
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

public class VirtualPad
{
    const string Sdl = "SDL2-2.0.so.0";
    const uint InitGameController = 0x2000;
    const int TypeGameController = 2;

    // SDL button numbers of the virtual joystick, as the mapping below names them.
    static readonly string[] buttonNames =
    {
        "A", "B", "X", "Y", "Back", "BigButton", "Start", "LeftStick", "RightStick",
        "LeftShoulder", "RightShoulder", "DPadUp", "DPadDown", "DPadLeft", "DPadRight",
    };

    const string Mapping = ",Virtual,a:b0,b:b1,x:b2,y:b3,back:b4,guide:b5,start:b6,leftstick:b7,rightstick:b8,"
        + "leftshoulder:b9,rightshoulder:b10,dpup:b11,dpdown:b12,dpleft:b13,dpright:b14,"
        + "leftx:a0,lefty:a1,rightx:a2,righty:a3,lefttrigger:a4,righttrigger:a5,";

    [DllImport(Sdl)] static extern uint SDL_WasInit(uint flags);
    [DllImport(Sdl)] static extern int SDL_JoystickAttachVirtual(int type, int naxes, int nbuttons, int nhats);
    [DllImport(Sdl)] static extern Guid SDL_JoystickGetDeviceGUID(int deviceIndex);
    [DllImport(Sdl)] static extern void SDL_JoystickGetGUIDString(Guid guid, byte[] text, int length);
    [DllImport(Sdl)] static extern int SDL_GameControllerAddMapping(string mapping);
    [DllImport(Sdl)] static extern IntPtr SDL_JoystickOpen(int deviceIndex);
    [DllImport(Sdl)] static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
    [DllImport(Sdl)] static extern byte SDL_JoystickGetButton(IntPtr joystick, int button);
    [DllImport(Sdl)] static extern IntPtr SDL_GetError();
    [DllImport(Sdl)] static extern int SDL_PushEvent(byte[] sdlEvent);

    readonly IntPtr joystick;

    VirtualPad(IntPtr joystick)
    {
        this.joystick = joystick;
    }

    /// <summary>
    /// Waits until the game has initialised SDL's game controllers, then plugs the pad in.
    /// </summary>
    public static VirtualPad Attach()
    {
        while ((SDL_WasInit(InitGameController) & InitGameController) == 0)
        {
            Thread.Sleep(20);
        }

        int index = SDL_JoystickAttachVirtual(TypeGameController, 6, buttonNames.Length, 0);
        if (index < 0)
            throw new InvalidOperationException("SDL_JoystickAttachVirtual: " + Marshal.PtrToStringAnsi(SDL_GetError()));

        byte[] guid = new byte[33];
        SDL_JoystickGetGUIDString(SDL_JoystickGetDeviceGUID(index), guid, guid.Length);
        SDL_GameControllerAddMapping(System.Text.Encoding.ASCII.GetString(guid, 0, 32) + Mapping);

        IntPtr joystick = SDL_JoystickOpen(index);
        if (joystick == IntPtr.Zero)
            throw new InvalidOperationException("SDL_JoystickOpen: " + Marshal.PtrToStringAnsi(SDL_GetError()));
        return new VirtualPad(joystick);
    }

    public void Down(string button)
    {
        SDL_JoystickSetVirtualButton(joystick, ButtonNumber(button), 1);
    }

    public void Up(string button)
    {
        SDL_JoystickSetVirtualButton(joystick, ButtonNumber(button), 0);
    }

    public void Press(string button)
    {
        Down(button);
        Thread.Sleep(200);
        // SDL gives the state as the game's last event pump saw it; a slow frame must not miss it.
        while (SDL_JoystickGetButton(joystick, ButtonNumber(button)) == 0)
            Thread.Sleep(10);
        Up(button);
    }

    /// <summary>
    /// Carries out one line of input; an empty line or one starting with '#' does nothing.
    /// </summary>
    public void Run(string line)
    {
        string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#"))
            return;
        if (words.Length != 2)
            throw new FormatException("Expected '<press|down|up> <Button>' or 'wait <seconds>': " + line);

        switch (words[0])
        {
            case "press": Press(words[1]); break;
            case "down": Down(words[1]); break;
            case "up": Up(words[1]); break;
            case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture))); break;
            default: throw new FormatException("Unknown command: " + line);
        }
    }

    /// <summary>
    /// Asks the game to quit, as closing its window does (an SDL_QUIT event).
    /// </summary>
    public static void Quit()
    {
        byte[] sdlEvent = new byte[56];
        BitConverter.GetBytes(0x100).CopyTo(sdlEvent, 0);
        SDL_PushEvent(sdlEvent);
    }

    static int ButtonNumber(string button)
    {
        int number = Array.IndexOf(buttonNames, button);
        if (number < 0)
            throw new FormatException("Unknown button: " + button);
        return number;
    }
}

/// <summary>
/// Run by DOTNET_STARTUP_HOOKS before the game's Main: plugs the pad in once the game has started
/// SDL, then carries out the lines on standard input until it ends. .NET would end the process on
/// SIGTERM before the game could save; the hook turns it into a quit event instead, so the game
/// exits through its OnExiting.
/// </summary>
internal class StartupHook
{
    static PosixSignalRegistration sigterm;

    public static void Initialize()
    {
        sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            VirtualPad.Quit();
        });

        Thread thread = new Thread(() =>
        {
            VirtualPad pad = VirtualPad.Attach();
            Console.Error.WriteLine("Virtual pad attached.");
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                try
                {
                    pad.Run(line);
                }
                catch (FormatException e)
                {
                    Console.Error.WriteLine(e.Message);
                }
            }
        });
        thread.IsBackground = true;
        thread.Start();
    }
}
