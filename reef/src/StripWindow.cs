/*
 * Finds the game's own Unity window, strips its frame and makes it a non-activating layered
 * window. It then places the window along the top or bottom of a chosen monitor in one of three
 * modes: as a child of the desktop's WorkerW behind the icons, as a shell app bar that reserves
 * screen room, or topmost over the work area. Attach must run first; Place, Reveal, Opacity and
 * Shape then act on the found handle. Place caches the last settings, height and monitor
 * rectangles, so repeat calls only put a moved window back, and the rectangle it records in placed
 * also drives Pointer's hit test. Cover instead stretches the window over every monitor. Static
 * helpers read the session lock, idle time, display-required state and fullscreen notification
 * state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
///  The game's own window on Windows, placed as a strip along a screen edge: inside the wallpaper, as a taskbar-like
///  bar that takes room, or on top of other windows.
/// </summary>
public sealed class StripWindow
{
	/// <summary>
	/// The Unity window this class drives; zero until Attach finds it, and the methods that touch
	/// the window return early while it is zero.
	/// </summary>
	private IntPtr hwnd;
	/// <summary>
	/// The WorkerW this window is parented to while InWallpaper; Place forces a full placement once
	/// IsWindow reports it gone.
	/// </summary>
	private IntPtr workerw;
	/// <summary>
	/// True between ABM_NEW and ABM_REMOVE, so the app bar is registered once and removed only if
	/// it was registered.
	/// </summary>
	private bool appBar;
	/// <summary>
	/// Left-button state from the previous Pointer call, used to turn a held button into a single
	/// press.
	/// </summary>
	private bool wasDown;
	/// <summary>
	/// lastMonitor, lastWork, lastHeight and lastKey hold what the last full placement used; Place
	/// skips the full work while all of them still match.
	/// </summary>
	private RECT lastMonitor;
	private RECT lastWork;
	/// <summary>
	/// Screen rectangle the window was last put in, by Place or Cover; Pointer hit-tests against
	/// it, and KeepCovering and Place restore it.
	/// </summary>
	private RECT placed;
	/// <summary>
	/// False until Reveal; while false, ShowFlag and VisibleStyle add nothing, so restyling and
	/// positioning never show the window early.
	/// </summary>
	private bool revealed;
	/// <summary>
	/// Whether a window region is set, so Shape(null) only clears one that exists.
	/// </summary>
	private bool shaped;

	private int lastHeight = -1;
	private string lastKey = "";
	/// <summary>
	/// Last alpha sent, on a 0 to 1 scale; -1 means none has been sent yet, and Attach sets it to
	/// 0.
	/// </summary>
	private float opacity = -1f;

	/// <summary>
	/// Win32 style, message and flag values passed unchanged to the calls below.
	/// </summary>
	private const int GWL_STYLE = -16;
	private const int GWL_EXSTYLE = -20;
	private const long WS_POPUP = 0x80000000L;
	private const long WS_VISIBLE = 0x10000000L;
	private const long WS_CLIPCHILDREN = 0x02000000L;
	private const long WS_EX_NOACTIVATE = 0x08000000L;
	private const uint SWP_NOACTIVATE = 0x0010;
	private const uint SWP_SHOWWINDOW = 0x0040;
	private const uint SWP_NOZORDER = 0x0004;
	private const long WS_CHILD = 0x40000000L;
	private const uint SPI_GETDESKWALLPAPER = 0x0073;
	private const uint SPI_SETDESKWALLPAPER = 0x0014;
	private const int SW_HIDE = 0;
	private const int SW_SHOWNOACTIVATE = 4;
	private const uint ABM_NEW = 0;
	private const uint ABM_REMOVE = 1;
	private const uint ABM_QUERYPOS = 2;
	private const uint ABM_SETPOS = 3;
	private const long WS_EX_LAYERED = 0x00080000L;

	private const uint LWA_ALPHA = 2;
	private const uint MONITORINFOF_PRIMARY = 1;
	private const int MDT_EFFECTIVE_DPI = 0;
	private const int USER_DEFAULT_SCREEN_DPI = 96;
	/// <summary>
	/// Limits for the height setting in 96-DPI units, applied before DPI scaling.
	/// </summary>
	private const int HeightMin = 90;
	private const int HeightMax = 260;
	private const uint CALLBACK_MESSAGE = 32849;
	private const uint ABE_TOP = 1;
	private const uint ABE_BOTTOM = 3;
	private const uint WM_SPAWN_WORKER = 0x052C;
	private const uint SMTO_NORMAL = 0;
	private const int VK_LBUTTON = 1;
	private const uint GA_ROOT = 2;
	private const int ALTERNATE = 1;
	private const int RGN_OR = 2;
	private const int QUNS_BUSY = 2;
	private const int QUNS_RUNNING_D3D_FULL_SCREEN = 3;
	private const int QUNS_PRESENTATION_MODE = 4;
	private const int SYSTEM_EXECUTION_STATE = 16;
	private const uint ES_DISPLAY_REQUIRED = 2;

	/// <summary>
	/// Insert-after markers for SetWindowPos.
	/// </summary>
	private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
	private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

	/// <summary>Held by the wallpaper behind everything.</summary>
	public bool InWallpaper
	{
		get; private set;
	}

	/// <summary>Hidden while a fullscreen app runs, and shown again when it closes.</summary>
	public bool HiddenForFullScreen
	{
		get; private set;
	}

	/// <summary>
	/// True once Attach has found the window.
	/// </summary>
	public bool Ready
	{
		get
		{
			return hwnd != IntPtr.Zero;
		}
	}

	/// <summary>
	/// Takes the first top-level window of this process whose class is UnityWndClass; the callback
	/// returns false to stop EnumWindows there. If none matches, hwnd stays zero and Ready is
	/// false.
	/// </summary>
	public void Attach()
	{
		uint pid = (uint)Process.GetCurrentProcess().Id;
		EnumWindows((h, _) => {
			GetWindowThreadProcessId(h, out uint owner);
			if (owner != pid)
				return true;

			var name = new StringBuilder(64);
			GetClassName(h, name, name.Capacity);
			if (name.ToString() != "UnityWndClass")
				return true;

			hwnd = h;
			return false;
		}, IntPtr.Zero);

		if (hwnd == IntPtr.Zero)
			return;

		// No title bar, and hidden so it never appears between being made and being placed.
		SetWindowLongPtr(hwnd, GWL_STYLE, WS_POPUP | VisibleStyle | WS_CLIPCHILDREN);
		ShowWindow(hwnd, SW_HIDE);

		// Never taking focus, and layered from the start at alpha 0. The first real opacity then goes out on its own.
		// The existing extended bits are kept, and only the two flags are ORed in.
		long bits = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
		SetWindowLongPtr(hwnd, GWL_EXSTYLE, bits | WS_EX_NOACTIVATE | WS_EX_LAYERED);
		SetLayeredWindowAttributes(hwnd, 0, 0, LWA_ALPHA);
		// Recording 0 makes a later Opacity(0) a no-op and gives Reapply a known starting point.
		opacity = 0;

		// A marker on the window that it has been attached.
		SetProp(hwnd, "CaveDiveReefAttached", new IntPtr(1));
	}

	/// <summary>SWP_SHOWWINDOW once the window has been revealed.</summary>
	private uint ShowFlag
	{
		get
		{
			return revealed ? SWP_SHOWWINDOW : 0;
		}
	}

	/// <summary>WS_VISIBLE once the window has been revealed, so restyling it does not hide it.</summary>
	private long VisibleStyle
	{
		get
		{
			return revealed ? WS_VISIBLE : 0;
		}
	}

	/// <summary>Shows the window once, nearly transparent.</summary>
	public void Reveal()
	{
		if (revealed || hwnd == IntPtr.Zero)
			return;

		revealed = true;

		// If WatchFullScreen has already seen a fullscreen app, the window stays hidden, and
		// WatchFullScreen shows it once that app closes.
		if (!HiddenForFullScreen)
			ShowWindow(hwnd, SW_SHOWNOACTIVATE);

		// Nearly invisible until the first real opacity arrives.
		SetLayeredWindowAttributes(hwnd, 0, 1, LWA_ALPHA);
		// Stored on the 0 to 1 scale that Opacity and Reapply compare against.
		opacity = 1f / 255f;
	}

	/// <summary>Puts the strip on the configured edge of the configured monitor. Height is in 96-DPI units.</summary>
	public void Place(ReefSettings s, bool force = false, bool lifted = false)
	{
		if (hwnd == IntPtr.Zero)
			return;

		var monitors = Monitors();
		if (monitors.Count == 0)
			return;

		// An out-of-range MonitorIndex, such as -1, or 3 with two monitors, falls back to the
		// primary; if no monitor carries the primary flag, FindIndex gives -1 and Math.Max turns
		// it into 0.
		int index = s.MonitorIndex >= 0 && s.MonitorIndex < monitors.Count ? s.MonitorIndex : Math.Max(0, monitors.FindIndex(m => (m.info.dwFlags & MONITORINFOF_PRIMARY) != 0));
		(IntPtr handle, MONITORINFO info) = monitors[index];

		// The height scaled to this monitor's DPI.
		GetDpiForMonitor(handle, MDT_EFFECTIVE_DPI, out uint dpi, out uint _);
		// A failed DPI query leaves the height unscaled.
		if (dpi == 0)
			dpi = USER_DEFAULT_SCREEN_DPI;

		// The setting is clamped to 90 to 260 before scaling: 120 at 144 DPI gives 120 * 144 / 96
		// = 180 pixels, and 400 at 96 DPI gives 260.
		int height = Mathf.RoundToInt(Mathf.Clamp(s.Height, HeightMin, HeightMax) * dpi / (float)USER_DEFAULT_SCREEN_DPI);

		// Lifted, it is at least tall enough to show the rim in full.
		if (lifted)
			height = Math.Max(height, Mathf.CeilToInt(168f * dpi / USER_DEFAULT_SCREEN_DPI));

		// Lifting always keeps the strip out of the wallpaper, whatever the setting; at 144 DPI
		// the lifted minimum is ceil(168 * 1.5) = 252.
		bool inWallpaper = s.Wallpaper && !lifted;

		// Every setting that changes the mode or monitor is folded into one string, so a change to
		// any of them forces a full placement.
		string key = s.Edge + s.MakeRoom + s.KeepOnTop + index + inWallpaper;
		// When room is made, this window's own reservation shrinks the work area, so work-area
		// changes count only when no room is held or the strip sits in the wallpaper.
		bool roomChanged = (!s.MakeRoom || inWallpaper) && !Same(info.rcWork, lastWork);

		// A WorkerW that Explorer has rebuilt needs placing again.
		if (InWallpaper && !IsWindow(workerw))
			force = true;

		// The cache is compared only when not forced; any difference falls through to a full
		// placement below.
		if (!force && key == lastKey && height == lastHeight && Same(info.rcMonitor, lastMonitor) && !roomChanged)
		{
			// Nothing changed; only put it back if something moved it.
			if (GetWindowRect(hwnd, out RECT now) && !Same(now, placed))
				Move(placed, s);

			return;
		}

		// Cover and Release clear lastKey, so the call after them always comes through here.
		lastKey = key;
		lastHeight = height;
		lastMonitor = info.rcMonitor;
		lastWork = info.rcWork;

		bool top = s.Edge == "Top";
		RECT rc;

		// Wallpaper mode applies only when a WorkerW exists. If IntoWallpaper finds none, control
		// reaches the next condition, which first takes the window out of any wallpaper and always
		// passes that part.
		if (inWallpaper && IntoWallpaper())
		{
			// Inside the wallpaper, behind every window.
			ReleaseRoom();

			// Example for the bottom edge: a work area ending at 1040 with height 180 gives rc.Top
			// = 860.
			rc = info.rcWork;
			if (top)
				rc.Bottom = rc.Top + height;
			else
				rc.Top = rc.Bottom - height;
		}
		else if (OutOfWallpaper() && s.MakeRoom)
		{
			var data = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>(), hWnd = hwnd, uCallbackMessage = CALLBACK_MESSAGE };
			// Registered only once; later placements just query and set the position again.
			if (!appBar)
			{
				SHAppBarMessage(ABM_NEW, ref data);
				appBar = true;
			}

			data.uEdge = top ? ABE_TOP : ABE_BOTTOM;
			// The query starts from the whole monitor on the chosen edge, and the shell trims it
			// to clear bars already docked there.
			data.rc = info.rcMonitor;
			SHAppBarMessage(ABM_QUERYPOS, ref data);

			// Windows suggests a rectangle first; the one SETPOS leaves behind is what was agreed.
			if (top)
				data.rc.Bottom = data.rc.Top + height;
			else
				data.rc.Top = data.rc.Bottom - height;

			SHAppBarMessage(ABM_SETPOS, ref data);
			rc = data.rc;
		}
		else
		{
			// Any room held from an earlier app-bar placement is given back first.
			ReleaseRoom();

			// On top of other windows along the work area, without taking any room.
			rc = info.rcWork;
			if (top)
				rc.Bottom = rc.Top + height;
			else
				rc.Top = rc.Bottom - height;
		}

		// Recorded before moving, so Pointer and the next Place compare against the intended
		// rectangle.
		placed = rc;
		Move(rc, s);
	}

	/// <summary>
	/// In the wallpaper the window is a child, so coordinates are relative to WorkerW's client area
	/// and z-order is left alone; otherwise the window is positioned on screen and kept topmost.
	/// </summary>
	private void Move(RECT rc, ReefSettings s)
	{
		if (InWallpaper)
		{
			var point = new POINT { X = rc.Left, Y = rc.Top };
			// Example: if WorkerW's client origin is at screen (-1920, 0), a strip at screen x 0
			// lands at child x 1920.
			ScreenToClient(workerw, ref point);

			SetWindowPos(hwnd, IntPtr.Zero, point.X, point.Y, rc.Right - rc.Left, rc.Bottom - rc.Top, SWP_NOZORDER | SWP_NOACTIVATE | ShowFlag);
		}
		else
		{
			SetWindowPos(hwnd, HWND_TOPMOST, rc.Left, rc.Top, rc.Right - rc.Left, rc.Bottom - rc.Top, SWP_NOACTIVATE | ShowFlag);
		}
	}

	/// <summary>Into whichever WorkerW is behind the icons. False when there is none, so it stays up.</summary>
	private bool IntoWallpaper()
	{
		// Already parented to a live WorkerW, so there is nothing to redo.
		if (InWallpaper && IsWindow(workerw))
			return true;

		// On the first call, or after Explorer rebuilt the desktop, a fresh WorkerW is looked up.
		workerw = FindWallpaperWindow();
		if (workerw == IntPtr.Zero)
			return false;

		// Child style goes on before reparenting; VisibleStyle keeps a revealed window visible
		// through the restyle.
		SetWindowLongPtr(hwnd, GWL_STYLE, WS_CHILD | VisibleStyle | WS_CLIPCHILDREN);
		SetParent(hwnd, workerw);
		Reapply();

		// Set only on success, so a failed lookup leaves InWallpaper false and Place floats the
		// strip instead.
		InWallpaper = true;
		return true;
	}

	/// <summary>
	/// Returns true in every case, so Place's app-bar condition depends on MakeRoom alone, once the
	/// window is back to a top-level popup.
	/// </summary>
	private bool OutOfWallpaper()
	{
		if (!InWallpaper)
			return true;

		// Cleared first so that Move, called later by Place, uses screen coordinates.
		InWallpaper = false;

		// A zero parent makes it a top-level window again.
		SetParent(hwnd, IntPtr.Zero);
		SetWindowLongPtr(hwnd, GWL_STYLE, WS_POPUP | VisibleStyle | WS_CLIPCHILDREN);
		Reapply();

		// What the window had drawn on the wallpaper stays there until the wallpaper is redrawn.
		RedrawWallpaper();
		return true;
	}

	/// <summary>Tells Windows to draw the wallpaper again, which covers anything this window left on it.</summary>
	private static void RedrawWallpaper()
	{
		// Reads the current wallpaper path and sets the same path back, which makes the shell
		// repaint it; the flags are 0, so nothing is written to the user profile.
		var path = new StringBuilder(520);
		if (SystemParametersInfo(SPI_GETDESKWALLPAPER, path.Capacity, path, 0))
			SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, path, 0);
	}

	/// <summary>The window holding the wallpaper. Spawned underneath the icons on Windows.</summary>
	private static IntPtr FindWallpaperWindow()
	{
		var progman = FindWindow("Progman", null);
		if (progman == IntPtr.Zero)
			return IntPtr.Zero;

		// Asks Progman for a WorkerW behind the icons; without this there is none.
		SendMessageTimeout(progman, WM_SPAWN_WORKER, IntPtr.Zero, IntPtr.Zero, SMTO_NORMAL, 1000, out _);
		// Each send waits at most 1000 ms, so an unresponsive Explorer delays the lookup by up to
		// two seconds instead of blocking it.
		SendMessageTimeout(progman, WM_SPAWN_WORKER, new IntPtr(13), new IntPtr(1), SMTO_NORMAL, 1000, out _);

		// A WorkerW that is a child of Progman is used directly.
		var worker = FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
		if (worker != IntPtr.Zero)
			return worker;

		// Otherwise the top-level window holding SHELLDLL_DefView is found and the next top-level
		// WorkerW after it is taken; enumeration stops at the first hit, and zero comes back when
		// there is none.
		var found = IntPtr.Zero;
		EnumWindows((h, _) => {
			// The WorkerW that follows the window showing the icons.
			if (FindWindowEx(h, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
				found = FindWindowEx(IntPtr.Zero, h, "WorkerW", null);

			return found == IntPtr.Zero;
		}, IntPtr.Zero);

		return found;
	}

	/// <summary>Whether the left button was down at the last <see cref="Pointer"/> call.</summary>
	public bool Held
	{
		get
		{
			return wasDown;
		}
	}

	/// <summary>
	/// Call once per frame: the press is measured against the previous call, and wasDown is updated
	/// before any early return, so a button already held when the strip becomes active does not
	/// count as a new press.
	/// </summary>
	public (Vector2 position, bool over, bool pressed) Pointer()
	{
		bool down = (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0;
		bool pressed = down && !wasDown;
		wasDown = down;

		// A position is reported only in wallpaper mode; otherwise all three values are default.
		if (!InWallpaper || !GetCursorPos(out var point))
			return (default, false, false);

		// Bounds are half-open: a cursor at placed.Right or placed.Bottom is outside.
		if (point.X < placed.Left || point.X >= placed.Right || point.Y < placed.Top || point.Y >= placed.Bottom)
			return (default, false, false);

		// The cursor is ours only when this window or the desktop is under it. Another window on top means a
		// click then must not feed the cave.
		var top = GetAncestor(WindowFromPoint(point), GA_ROOT);

		var name = new StringBuilder(64);
		GetClassName(top, name, name.Capacity);

		bool over = top == hwnd || name.ToString() == "Progman" || name.ToString() == "WorkerW";

		// Position is relative to the strip's top-left: with placed at (0, 900), a cursor at (300,
		// 950) gives (300, 50). pressed needs both a new press and over.
		return (new Vector2(point.X - placed.Left, point.Y - placed.Top), over, over && pressed);
	}

	/// <summary>Everything the cave is drawn across, and the union of it.</summary>
	public (List<RECT> all, RECT union) Cover()
	{
		var all = Monitors().ConvertAll(m => m.info.rcMonitor);

		var union = all.Count > 0 ? all[0] : default;
		// Example: (-1920, 0, 0, 1080) and (0, 0, 2560, 1440) give a union of (-1920, 0, 2560,
		// 1440).
		foreach (var one in all)
		{
			union.Left = Math.Min(union.Left, one.Left);
			union.Top = Math.Min(union.Top, one.Top);
			union.Right = Math.Max(union.Right, one.Right);
			union.Bottom = Math.Max(union.Bottom, one.Bottom);
		}

		// Without a window the rectangles are still returned, so callers can lay out the cave
		// before Attach succeeds.
		if (hwnd == IntPtr.Zero)
			return (all, union);

		OutOfWallpaper();
		ReleaseRoom();

		// Out of the wallpaper and the taskbar, over every screen at once.
		placed = union;
		// Cleared so WatchFullScreen starts over; the window is not shown or hidden here.
		HiddenForFullScreen = false;

		// Emptied so the next Place does a full placement instead of trusting its cache.
		lastKey = "";
		SetWindowPos(hwnd, HWND_TOPMOST, union.Left, union.Top, union.Right - union.Left, union.Bottom - union.Top, SWP_NOACTIVATE | ShowFlag);

		return (all, union);
	}

	/// <summary>Put back over every screen when something has moved it.</summary>
	public void KeepCovering()
	{
		// Uses placed as Cover left it, and repositions only when the window has moved.
		if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, out RECT now) && !Same(now, placed))
			SetWindowPos(hwnd, HWND_TOPMOST, placed.Left, placed.Top, placed.Right - placed.Left, placed.Bottom - placed.Top, SWP_NOACTIVATE | ShowFlag);
	}

	/// <summary>Leaves the exit code on the window for whatever watches it.</summary>
	public void Leaving(int code)
	{
		if (hwnd != IntPtr.Zero)
			// Offset by one so a game that exits with 0 is not read as never having been left at all.
			SetProp(hwnd, "CaveDiveReefLeaving", new IntPtr(code + 1));
	}

	/// <summary>Restores the layered style and opacity after the window has been restyled or reparented.</summary>
	private void Reapply()
	{
		long bits = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();

		if ((bits & WS_EX_LAYERED) == 0)
			SetWindowLongPtr(hwnd, GWL_EXSTYLE, bits | WS_EX_LAYERED);

		// Alpha stays within 1 to 254: stored 0 becomes 1, 1 becomes 254, and 0.5 becomes 128 + 1
		// = 129.
		int value = Mathf.RoundToInt(Mathf.Clamp01(opacity) * 255);
		value = value >= 255 ? 254 : value + 1;

		SetLayeredWindowAttributes(hwnd, 0, (byte)value, LWA_ALPHA);
		// Stored back so Opacity compares against the alpha actually sent.
		opacity = value / 255f;
	}

	/// <summary>
	/// Skips values within float tolerance of the last one. The value is stored before the early
	/// return below, so an opaque request on a non-layered window is remembered without any call.
	/// </summary>
	public void Opacity(float a)
	{
		if (hwnd == IntPtr.Zero || Mathf.Approximately(a, opacity))
			return;

		opacity = a;

		long bits = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();

		// Made layered only when there is something translucent to do.
		if ((bits & WS_EX_LAYERED) == 0)
		{
			if (a >= 1f)
				return;

			SetWindowLongPtr(hwnd, GWL_EXSTYLE, bits | WS_EX_LAYERED);
		}

		// Values outside 0 to 1 are clamped; 0.5 gives 128.
		SetLayeredWindowAttributes(hwnd, 0, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255), LWA_ALPHA);
	}

	/// <summary>An outline in window pixels, with the given rectangles and further polygons added to it.
	/// <see langword="null"/> takes any shape off.</summary>
	public void Shape(POINT[] edge, RECT[] keep, List<POINT[]> more = null)
	{
		if (hwnd == IntPtr.Zero)
			return;

		if (edge == null)
		{
			// Only when a shape had been put on before.
			if (shaped)
				SetWindowRgn(hwnd, IntPtr.Zero, true);

			shaped = false;
			return;
		}

		// ALTERNATE fill: where the outline crosses itself, overlapping areas alternate between
		// inside and outside.
		var all = CreatePolygonRgn(edge, edge.Length, ALTERNATE);
		foreach (var rect in keep)
		{
			var hole = CreateRectRgn(rect.Left, rect.Top, rect.Right, rect.Bottom);
			// Each rectangle is ORed into the shape and its temporary region deleted right away;
			// only the combined region remains.
			CombineRgn(all, all, hole, RGN_OR);
			DeleteObject(hole);
		}

		// Further polygons, such as the cavern, are added as well.
		if (more != null)
		{
			foreach (var polygon in more)
			{
				// Fewer than three points enclose no area, so such polygons are skipped.
				if (polygon.Length < 3)
					continue;

				var part = CreatePolygonRgn(polygon, polygon.Length, ALTERNATE);
				CombineRgn(all, all, part, RGN_OR);
				DeleteObject(part);
			}
		}

		// On success the system owns it and frees it itself.
		if (SetWindowRgn(hwnd, all, true) == 0)
			DeleteObject(all);

		// Marked as shaped even when SetWindowRgn failed, so a later null shape still sends a
		// clear.
		shaped = true;
	}

	/// <summary>Milliseconds, the units of <see cref="Environment.TickCount"/>.</summary>
	public static uint LastInput()
	{
		// cbSize must be filled in before the call; on failure 0 is returned.
		var last = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
		return GetLastInputInfo(ref last) ? last.dwTime : 0;
	}

	/// <summary>Whether the current session is locked.</summary>
	public static bool Locked()
	{
		IntPtr buffer = IntPtr.Zero;

		try
		{
			// 25 is WTSSessionInfoEx.
			if (!WTSQuerySessionInformationW(IntPtr.Zero, -1, 25, out buffer, out uint bytes) || bytes < 20)
				return false;

			// Level 1, whose session flags sit at 16; 0 there is a locked session.
			return Marshal.ReadInt32(buffer, 0) == 1 && Marshal.ReadInt32(buffer, 16) == 0;
		}
		catch (Exception)
		{
			// Any failure, such as a missing export, counts as not locked.
			return false;
		}
		finally
		{
			// The buffer is freed on every path, including the early false return.
			if (buffer != IntPtr.Zero)
				WTSFreeMemory(buffer);
		}
	}

	/// <summary>Seconds since keyboard or mouse input.</summary>
	public static float IdleSeconds()
	{
		// The int subtraction wraps, and the uint cast keeps the gap right across tick-counter
		// rollover: 10000 now and 4000 at the last input give 6 seconds.
		return (uint)(Environment.TickCount - (int)LastInput()) / 1000f;
	}

	/// <summary>Whether something has asked for the display to stay on.</summary>
	public static bool ScreenKeptOn()
	{
		// A status of 0 is success; the 4-byte output is an execution-state mask, and only the
		// display-required bit is checked.
		return CallNtPowerInformation(SYSTEM_EXECUTION_STATE, IntPtr.Zero, 0, out uint status, 4) == 0 && (status & ES_DISPLAY_REQUIRED) != 0;
	}

	/// <summary>User notification state: busy, a fullscreen D3D app, or presentation mode.</summary>
	public static bool SomethingFullScreen()
	{
		// A nonzero result from the query counts as not fullscreen.
		return SHQueryUserNotificationState(out int state) == 0 && (state == QUNS_BUSY || state == QUNS_RUNNING_D3D_FULL_SCREEN || state == QUNS_PRESENTATION_MODE);
	}

	/// <summary>
	/// Undoes wallpaper and app-bar placement; the window is left a top-level popup, and clearing
	/// lastKey makes the next Place start over.
	/// </summary>
	public void Release()
	{
		// Hidden before it leaves the wallpaper, so it does not show up on the desktop on its way out.
		if (InWallpaper && hwnd != IntPtr.Zero)
		{
			ShowWindow(hwnd, SW_HIDE);
			OutOfWallpaper();
		}

		ReleaseRoom();
		lastKey = "";
	}

	/// <summary>Gives the reserved room back to the taskbar, if this window asked for any.</summary>
	private void ReleaseRoom()
	{
		if (!appBar || hwnd == IntPtr.Zero)
			return;

		// Only the size and handle are needed to remove the bar.
		var data = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>(), hWnd = hwnd };
		SHAppBarMessage(ABM_REMOVE, ref data);

		appBar = false;
	}

	/// <summary>
	/// Hides the window while something runs full screen, and shows it again afterwards.
	/// </summary>
	public bool WatchFullScreen()
	{
		if (hwnd == IntPtr.Zero)
			return false;

		bool full = SomethingFullScreen();
		// Acts only on a change, so polling every frame does not repeat ShowWindow calls; the
		// current state is returned either way.
		if (full != HiddenForFullScreen)
		{
			HiddenForFullScreen = full;

			// Before Reveal only the state is recorded, and Reveal then leaves the window hidden.
			if (revealed)
				ShowWindow(hwnd, full ? SW_HIDE : SW_SHOWNOACTIVATE);
		}

		return full;
	}

	private static bool Same(RECT a, RECT b)
	{
		return a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;
	}

	/// <summary>Left to right, so a monitor index means the same screen from one run to the next.</summary>
	private static List<(IntPtr handle, MONITORINFO info)> Monitors()
	{
		var all = new List<(IntPtr handle, MONITORINFO info)>();

		EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (m, _, _, _) => {
			var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
			// Monitors whose info cannot be read are left out, so indices count only readable
			// ones.
			if (GetMonitorInfo(m, ref info))
				all.Add((m, info));

			return true;
		}, IntPtr.Zero);

		// Example: screens at left -1920 and 0 become indices 0 and 1; screens sharing a left edge
		// are ordered top to bottom.
		all.Sort((a, b) => a.info.rcMonitor.Left != b.info.rcMonitor.Left ? a.info.rcMonitor.Left.CompareTo(b.info.rcMonitor.Left) : a.info.rcMonitor.Top.CompareTo(b.info.rcMonitor.Top));

		return all;
	}

	public static int MonitorCount
	{
		get
		{
			// Enumerates the monitors afresh on every read.
			return Monitors().Count;
		}
	}

	/// <summary>
	/// Session -1 with a zero server handle asks about the current session on this machine.
	/// </summary>
	[DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW")]
	private static extern bool WTSQuerySessionInformationW(IntPtr server, int session, int infoClass, out IntPtr buffer, out uint bytes);

	[DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
	private static extern void WTSFreeMemory(IntPtr memory);

	[DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
	private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

	[DllImport("powrprof.dll", EntryPoint = "CallNtPowerInformation")]
	private static extern uint CallNtPowerInformation(int level, IntPtr input, uint inputSize, out uint output, uint outputSize);

	[DllImport("user32.dll", EntryPoint = "EnumWindows")]
	private static extern bool EnumWindows(EnumWindowsProc proc, IntPtr l);

	[DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
	private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

	[DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
	private static extern int GetClassName(IntPtr h, StringBuilder s, int n);

	/// <summary>
	/// 32-bit user32 exports only GetWindowLongW and SetWindowLongW, so the pointer size picks the
	/// entry point. Style bits go in as a long, since a 32-bit IntPtr cannot hold WS_POPUP.
	/// </summary>
	private static IntPtr GetWindowLongPtr(IntPtr h, int i)
		=> IntPtr.Size == 8 ? GetWindowLongPtr64(h, i) : new IntPtr(GetWindowLong32(h, i));

	private static void SetWindowLongPtr(IntPtr h, int i, long v)
	{
		if (IntPtr.Size == 8) SetWindowLongPtr64(h, i, new IntPtr(v));
		else SetWindowLong32(h, i, unchecked((int)v));
	}

	[DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
	private static extern IntPtr GetWindowLongPtr64(IntPtr h, int i);

	[DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
	private static extern int GetWindowLong32(IntPtr h, int i);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
	private static extern IntPtr SetWindowLongPtr64(IntPtr h, int i, IntPtr v);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
	private static extern int SetWindowLong32(IntPtr h, int i, int v);

	[DllImport("user32.dll", EntryPoint = "SetWindowPos")]
	private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);

	[DllImport("user32.dll", EntryPoint = "ShowWindow")]
	private static extern bool ShowWindow(IntPtr h, int cmd);

	[DllImport("user32.dll", EntryPoint = "GetWindowRect")]
	private static extern bool GetWindowRect(IntPtr h, out RECT r);

	[DllImport("user32.dll", EntryPoint = "EnumDisplayMonitors")]
	private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);

	[DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
	private static extern bool GetMonitorInfo(IntPtr m, ref MONITORINFO info);

	[DllImport("shcore.dll", EntryPoint = "GetDpiForMonitor")]
	private static extern int GetDpiForMonitor(IntPtr m, int type, out uint x, out uint y);

	[DllImport("shell32.dll", EntryPoint = "SHAppBarMessage")]
	private static extern IntPtr SHAppBarMessage(uint msg, ref APPBARDATA data);

	[DllImport("shell32.dll", EntryPoint = "SHQueryUserNotificationState")]
	private static extern int SHQueryUserNotificationState(out int state);

	[DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
	private static extern IntPtr FindWindow(string cls, string name);

	[DllImport("user32.dll", EntryPoint = "FindWindowEx", CharSet = CharSet.Unicode)]
	private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string name);

	[DllImport("user32.dll", EntryPoint = "SendMessageTimeout")]
	private static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr w, IntPtr l, uint flags, uint timeout, out IntPtr result);

	[DllImport("user32.dll", EntryPoint = "SetParent")]
	private static extern IntPtr SetParent(IntPtr child, IntPtr parent);

	[DllImport("user32.dll", EntryPoint = "IsWindow")]
	private static extern bool IsWindow(IntPtr h);

	[DllImport("user32.dll", EntryPoint = "ScreenToClient")]
	private static extern bool ScreenToClient(IntPtr h, ref POINT p);

	[DllImport("user32.dll", EntryPoint = "GetCursorPos")]
	private static extern bool GetCursorPos(out POINT p);

	[DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
	private static extern short GetAsyncKeyState(int key);

	[DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
	private static extern IntPtr WindowFromPoint(POINT p);

	[DllImport("user32.dll", EntryPoint = "GetAncestor")]
	private static extern IntPtr GetAncestor(IntPtr h, uint flags);

	[DllImport("gdi32.dll", EntryPoint = "CreatePolygonRgn")]
	private static extern IntPtr CreatePolygonRgn(POINT[] points, int count, int mode);

	[DllImport("gdi32.dll", EntryPoint = "CreateRectRgn")]
	private static extern IntPtr CreateRectRgn(int l, int t, int r, int b);

	[DllImport("gdi32.dll", EntryPoint = "CombineRgn")]
	private static extern int CombineRgn(IntPtr dest, IntPtr a, IntPtr b, int mode);

	[DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
	private static extern bool DeleteObject(IntPtr o);

	[DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes")]
	private static extern bool SetLayeredWindowAttributes(IntPtr h, uint key, byte alpha, uint flags);

	[DllImport("user32.dll", EntryPoint = "SetProp", CharSet = CharSet.Unicode)]
	private static extern bool SetProp(IntPtr h, string name, IntPtr data);

	[DllImport("user32.dll", EntryPoint = "SetWindowRgn")]
	private static extern int SetWindowRgn(IntPtr h, IntPtr rgn, bool redraw);

	[DllImport("user32.dll", EntryPoint = "SystemParametersInfo", CharSet = CharSet.Unicode)]
	private static extern bool SystemParametersInfo(uint action, int param, StringBuilder value, uint flags);

	/// <summary>
	/// Sequential layout matching the shell's structure; cbSize must hold its size before each
	/// call.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct APPBARDATA
	{
		public int cbSize;
		public IntPtr hWnd;
		public uint uCallbackMessage;
		public uint uEdge;
		public RECT rc;
		public IntPtr lParam;
	}

	/// <summary>
	/// Callbacks return true to keep enumerating and false to stop.
	/// </summary>
	private delegate bool EnumWindowsProc(IntPtr h, IntPtr l);
	private delegate bool MonitorEnumProc(IntPtr m, IntPtr hdc, IntPtr rect, IntPtr data);

	/// <summary>
	/// POINT and RECT are plain int structs, which C# lays out in declaration order for interop.
	/// </summary>
	public struct POINT
	{
		public int X;
		public int Y;
	}

	public struct RECT
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct LASTINPUTINFO
	{
		public uint cbSize;
		public uint dwTime;
	}

	/// <summary>
	/// cbSize from Marshal.SizeOf includes the 32-character Device field, so GetMonitorInfoW fills
	/// in the device name as well.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct MONITORINFO
	{
		public int cbSize;
		public RECT rcMonitor;
		public RECT rcWork;
		public uint dwFlags;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string Device;
	}
}
