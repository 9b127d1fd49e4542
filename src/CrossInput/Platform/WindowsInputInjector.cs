namespace CrossInput.Platform;

using System.ComponentModel;
using System.Runtime.InteropServices;

/// <summary>
/// Writes pointer, button, wheel and key input into this computer with SendInput. Every call
/// throws Win32Exception when the system accepts none of the events, for example when the input
/// desktop is locked or a window of higher integrity has the focus.
/// </summary>
internal static class WindowsInputInjector
{
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint MouseMove = 0x0001;
    private const uint MouseLeftDown = 0x0002;
    private const uint MouseLeftUp = 0x0004;
    private const uint MouseRightDown = 0x0008;
    private const uint MouseRightUp = 0x0010;
    private const uint MouseMiddleDown = 0x0020;
    private const uint MouseMiddleUp = 0x0040;
    private const uint MouseXDown = 0x0080;
    private const uint MouseXUp = 0x0100;
    private const uint MouseWheel = 0x0800;
    private const uint MouseHorizontalWheel = 0x1000;
    private const uint MouseVirtualDesk = 0x4000;
    private const uint MouseAbsolute = 0x8000;
    private const uint KeyExtended = 0x0001;
    private const uint KeyUp = 0x0002;
    private const uint KeyScanCode = 0x0008;
    private const int XVirtualScreen = 76;
    private const int YVirtualScreen = 77;
    private const int CxVirtualScreen = 78;
    private const int CyVirtualScreen = 79;

    /// <summary>Puts the cursor on a pixel of the virtual screen.</summary>
    public static void MoveAbsolute(int x, int y)
    {
        var left = GetSystemMetrics(XVirtualScreen);
        var top = GetSystemMetrics(YVirtualScreen);
        var width = GetSystemMetrics(CxVirtualScreen);
        var height = GetSystemMetrics(CyVirtualScreen);
        Send(Mouse(Normalize(x - left, width), Normalize(y - top, height), 0,
            MouseMove | MouseAbsolute | MouseVirtualDesk));
    }

    /// <summary>Presses or releases button 1 left, 2 right, 3 middle, 4 X1 or 5 X2.</summary>
    public static void Button(int button, bool pressed)
    {
        var input = button switch
        {
            1 => Mouse(0, 0, 0, pressed ? MouseLeftDown : MouseLeftUp),
            2 => Mouse(0, 0, 0, pressed ? MouseRightDown : MouseRightUp),
            3 => Mouse(0, 0, 0, pressed ? MouseMiddleDown : MouseMiddleUp),
            // mouseData names the X button: 1 for X1, 2 for X2.
            4 or 5 => Mouse(0, 0, (uint)(button - 3), pressed ? MouseXDown : MouseXUp),
            _ => throw new ArgumentOutOfRangeException(nameof(button), button, "Unknown mouse button"),
        };
        Send(input);
    }

    /// <summary>
    /// Turns the wheels by WHEEL_DELTA units, 120 a notch: positive vertical is away from the
    /// user, positive horizontal to the right.
    /// </summary>
    public static void Scroll(int vertical, int horizontal)
    {
        if (vertical != 0 && horizontal != 0)
        {
            Send(Mouse(0, 0, unchecked((uint)vertical), MouseWheel),
                Mouse(0, 0, unchecked((uint)horizontal), MouseHorizontalWheel));
        }
        else if (vertical != 0) Send(Mouse(0, 0, unchecked((uint)vertical), MouseWheel));
        else if (horizontal != 0) Send(Mouse(0, 0, unchecked((uint)horizontal), MouseHorizontalWheel));
    }

    /// <summary>
    /// Presses or releases the key of a HID keyboard usage by its scan code, so the active layout
    /// of this computer decides the character.
    /// </summary>
    public static void Key(ushort usage, bool pressed)
    {
        if (!HidKeyboard.TryGetScanCode(usage, out var scan, out var extended))
        {
            throw new ArgumentException($"Unknown keyboard usage 0x{usage:X2}", nameof(usage));
        }
        var flags = KeyScanCode | (extended ? KeyExtended : 0) | (pressed ? 0 : KeyUp);
        Send(new Input { Type = InputKeyboard, Union = new InputUnion { Keyboard = new KeyboardInput { Scan = scan, Flags = flags } } });
    }

    /// <summary>
    /// Absolute coordinates run from 0 to 65535 across the virtual screen, and the system takes
    /// pixel = value * size / 65536 rounded down, so the value is rounded up to land on the pixel.
    /// </summary>
    private static int Normalize(int offset, int size)
    {
        if (size <= 0) return 0;
        var value = ((long)offset * 65536 + size - 1) / size;
        return (int)Math.Clamp(value, 0, 65535);
    }

    private static Input Mouse(int dx, int dy, uint data, uint flags) =>
        new() { Type = InputMouse, Union = new InputUnion { Mouse = new MouseInput { Dx = dx, Dy = dy, MouseData = data, Flags = flags } } };

    private static void Send(params Input[] inputs)
    {
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != (uint)inputs.Length)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "SendInput did not inject the input");
        }
    }

    // The union holds a pointer-sized member, so it is pointer-aligned: at offset 8 and 40 bytes
    // in all on x64 and arm64, at offset 4 and 28 bytes on 32-bit Windows, as INPUT is.
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Union;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
