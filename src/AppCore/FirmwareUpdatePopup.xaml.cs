/*
 * Lets the user pick a firmware file, sends its bytes to the unit through a port made from the
 * record, and writes each step into the log label. Open shows the popup, runs update while the
 * popup is on screen, then stops the indicator and shows the close button. The task that Open
 * returns ends only when the close button closes the popup. writeLog posts each append to the main
 * thread, so the port's LogEvent and the update code can log from any thread.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using G70xSystem;
using ISerialMP;

namespace G70xToolMP.AppCore;

/// <summary>
/// Popup that sends a firmware file, chosen by the user, to a unit and shows the unit's answer.
/// </summary>
public partial class FirmwareUpdatePopup : Popup
{
	private readonly UniversalDeviceRecord record;

	public FirmwareUpdatePopup(UniversalDeviceRecord record_)
	{
		InitializeComponent();
		record = record_;
		closeButton.Clicked += CloseButton_Clicked;
	}

	private async void CloseButton_Clicked(object? sender, EventArgs e)
	{
		await AppX.Page.ClosePopupAsync();
	}

	public async Task Open()
	{
		var options = new PopupOptions()
		{
			Shadow = null,
			CanBeDismissedByTappingOutsideOfPopup = false,
			Shape = null,
			PageOverlayColor = Colors.CadetBlue.WithAlpha(0.4f),
		};
		// Not awaited here, because awaiting it would wait until the popup closes and update would
		// only run after that; the popup is awaited at the end instead.
		Task shown = AppX.Page.ShowPopupAsync(this, options);
		await update();
		indicator.IsRunning = false;
		closeButton.IsVisible = true;
		await shown;
	}

	private async Task update()
	{
		FileResult? file = null;
		try
		{
			AppX.DialogIsOpen = true;
			file = await FilePicker.PickAsync(new() { PickerTitle = "Select Firmware File" });
		}
		catch (Exception ex)
		{
			writeLogLine(ex.Message);
		}
		finally { AppX.DialogIsOpen = false; }
		// file is null both when the user cancels and when the picker threw, since the exception
		// was already logged above.
		if (file == null)
		{
			writeLogLine("No file chosen, nothing sent.");
			return;
		}
		// The whole file is read into memory before the port is opened, so a file that cannot be
		// read never opens the port.
		byte[] image;
		using (var stream = await file.OpenReadAsync())
		using (var memory = new MemoryStream())
		{
			await stream.CopyToAsync(memory);
			image = memory.ToArray();
		}
		writeLogLine($"Sending {file.FileName} ({image.Length} bytes) to {record.Description}");
		ISerial port = record.MakePort;
		port.LogEvent += (s, text) => writeLog(text);
		var openAns = await port.Open();
		if (!openAns.Result)
		{
			writeLogLine(openAns.String);
			return;
		}
		var sys = new G70xSys(port);
		bool ok = await sys.UpdateFirmware(image);
		writeLogLine((ok ? "Update sent: " : "Update failed: ") + sys.LastResponse.String);
		port.Close();
	}

	private void writeLog(string text)
	{
		MainThread.InvokeOnMainThreadAsync(() => log.Text += text);
	}

	private void writeLogLine(string text)
	{
		writeLog(text + Environment.NewLine);
	}
}
