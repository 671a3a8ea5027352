using ISerialMP;

namespace G70xToolMP.AppCore;

/// <summary>
/// The device view: the unit's control with the buttons for presets, writing and reloading.
/// Raises ConnectionChanged(false) once the unit's connection ends.
/// </summary>
public partial class SoulV2View : ContentView
{
	private readonly Soul2Control control;

	public event EventHandler<bool>? ConnectionChanged;

	public SoulV2View(Soul2Control control_)
	{
		InitializeComponent();
		control = control_;
		controlHost.Content = control;
		if (control.System.Port != null)
			control.System.Port.StateChanged += Port_StateChanged;
	}

	private void Port_StateChanged(object? sender, ConnectionState state)
	{
		if (state == ConnectionState.Disconnected && sender is ISerial port)
		{
			port.StateChanged -= Port_StateChanged;
			ConnectionChanged?.Invoke(this, false);
		}
	}

	private async void loadClicked(object? sender, EventArgs e) => await control.LoadSettings();

	private async void saveClicked(object? sender, EventArgs e) => await control.SaveSettings();

	private async void writeClicked(object? sender, EventArgs e) => await control.WriteSettings();

	private void reloadClicked(object? sender, EventArgs e) => control.Reload();
}
