using ISerialMP.Interop;

namespace G70xToolMP.AppCore;

/// <summary>
/// What the whole app shares: the serial library, the UI context, the main page and window, and
/// the design size that the tablet layout scales from.
/// </summary>
public static class AppX
{
	public const double WindowsDesignHeight = 600;
	public const double WindowsDesignWidth = 800;

	public static INative ISerial { get; } = new INative();
	public static SynchronizationContext? UIContext { get; private set; }
	public static Page Page { get; private set; } = null!;
	public static Window Window { get; set; } = null!;
	public static double Scale { get; set; } = 1;
	public static Brush? DefaultBorderStroke { get; set; }
	/// <summary>Set while a file dialog is open, when leaving the window must not drop the unit.</summary>
	public static bool DialogIsOpen { get; set; }

	public static void SetUIContext(SynchronizationContext context) => UIContext = context;

	public static void SetPage(Page page) => Page = page;

	/// <summary>The window is going away: the scanners stop.</summary>
	public static void OnDestroy()
	{
		ISerial.BLE.StopScanner();
		ISerial.HID.StopScanner();
	}
}
