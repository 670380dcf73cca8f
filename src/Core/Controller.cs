using System;
using System.Runtime.InteropServices;

namespace AccessKit.Core;

/// <summary>The gamepad, read once a frame. Buttons is the seam to the device.</summary>
public static class Controller
{
    private const int LeftThumb = 0x0040;
    private const int RightThumb = 0x0080;
    private static bool _wasHeld;

    /// <summary>Pad 0's wButtons through XInputGetState; 0 without a pad.</summary>
    public static Func<int> Buttons = () =>
    {
        try
        {
            return XInputGetState(0, out var state) == 0 ? state.Buttons : 0;
        }
        catch (DllNotFoundException)
        {
            return 0;
        }
    };

    /// <summary>True once when both stick clicks are held after they were not.</summary>
    public static bool RepeatGesturePressed()
    {
        bool held = (Buttons() & (LeftThumb | RightThumb)) == (LeftThumb | RightThumb);
        bool pressed = held && !_wasHeld;
        _wasHeld = held;
        return pressed;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputState
    {
        public uint PacketNumber;
        public ushort Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short ThumbLX;
        public short ThumbLY;
        public short ThumbRX;
        public short ThumbRY;
    }

    [DllImport("xinput1_4.dll")]
    private static extern int XInputGetState(int userIndex, out XInputState state);
}
