/*
 * The first game controller, read once a frame through XInput. Pressed is edge-triggered: a
 * button counts on the frame it goes down, so each press does one thing. While none of the game's
 * windows is active the controller reads as idle. A missing controller is looked for again every
 * two seconds, since asking an empty slot is slow.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace CaveDive;

internal sealed class Gamepad
{
    [StructLayout(LayoutKind.Sequential)]
    private struct XINPUT_STATE
    {
        public uint dwPacketNumber;
        public ushort wButtons;
        public byte bLeftTrigger, bRightTrigger;
        public short sThumbLX, sThumbLY, sThumbRX, sThumbRY;
    }

    [DllImport("xinput1_4.dll")] private static extern int XInputGetState(int user, out XINPUT_STATE state);

    /// <summary>XINPUT_GAMEPAD_LEFT_THUMB_DEADZONE, as a fraction of the stick's reach.</summary>
    private const double DeadZone = 7849 / 32767.0;
    private const double LookEvery = 2;

    private ushort now, before;
    private double lookAgain;

    public bool Connected { get; private set; }

    /// <summary>A is held: swim faster.</summary>
    public bool Fast => (now & Mask(Pad.A)) != 0;

    /// <summary>The left stick, y down, no longer than 1, zero inside the dead zone.</summary>
    public Vector Move { get; private set; }

    public bool Pressed(Pad b) => (now & Mask(b)) != 0 && (before & Mask(b)) == 0;

    public void Update(bool active, double t)
    {
        before = now;
        now = 0;
        Move = default;
        if (!Connected && t < lookAgain) return;
        XINPUT_STATE state = default;
        try { Connected = XInputGetState(0, out state) == 0; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { Connected = false; }
        if (!Connected) { lookAgain = t + LookEvery; return; }
        if (!active) return;
        now = state.wButtons;
        var stick = new Vector(state.sThumbLX / 32767.0, -state.sThumbLY / 32767.0);
        var length = stick.Length;
        // Past the dead zone the stick's travel is stretched back to the full 0 to 1.
        if (length > DeadZone) Move = stick / length * Math.Min(1, (length - DeadZone) / (1 - DeadZone));
    }

    private static ushort Mask(Pad b) => b switch
    {
        Pad.Up => 0x0001, Pad.Down => 0x0002, Pad.Left => 0x0004, Pad.Right => 0x0008,
        Pad.Start => 0x0010, Pad.A => 0x1000, Pad.B => 0x2000, _ => 0,
    };
}
