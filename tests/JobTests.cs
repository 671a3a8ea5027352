/*
 * Each fact starts the app in the console host through AppSession, with units from Play on the BLE
 * or HID scanner endpoints, and drives it through the host's text view: tapping, clicking and
 * polling until text shows or goes, then checking alerts, the visual tree or the unit itself. The
 * scanners, the AppX statics and the environment variables set here and in AppSession are shared
 * by the whole process, so parallel tests are turned off for the assembly, and the tablet test
 * resets its variables in a finally block.
 */
using G70xDevice;
using G70xToolMP.AppCore;
using ISerialMP;
using static G70xToolMP.Tests.LibraryTests;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace G70xToolMP.Tests;

/// <summary>The jobs of the app, run from its start in the console host.</summary>
public class JobTests
{
	[Fact]
	public async Task StartShowsVersionScansAndFollowsTheWindow()
	{
		using var app = new AppSession([]);
		Assert.Contains("1.00", app.View);
		Assert.Contains("image seelevel_logo.png", app.View);
		// With no units the start page must show the version, the logo and the busy label, which
		// is visible only while the indicator's IsRunning is set.
		Assert.Contains("<<< busy >>>", app.View);

		await app.Tap("1.00");
		Assert.Contains("Version 1.00 / Build 1.0.0.0", await app.Alert("Version"));

		// Pausing the window must hide the busy label and resuming must show it again.
		Assert.DoesNotContain("<<< busy >>>", await app.Do("pause"));
		Assert.Contains("<<< busy >>>", await app.Do("resume"));
		// Disposing before the using scope ends lets the test check that shutting the host stopped
		// the BLE scanner and took the MAUI context off ISerial.UIContext.
		app.Dispose();
		Assert.False(AppX.ISerial.BLE.ScannerRunning);
		Assert.IsNotType<MAUISynchronizationContext>(ISerial.UIContext);
	}

	[Fact]
	public async Task DeviceListShowsMatchingUnitsAndDropsSilentOnes()
	{
		var galley = Play("BTP7v1", "G709 Galley");
		galley.Beacon = true;
		var cabin = Play("SoulV2", "Soul Cabin");
		using var app = new AppSession([galley, cabin, Play("BTP7v1", "Other Beacon")], Play("BTP7v1", "BTP7 USB"));
		await app.Until("BTP7 USB");
		await app.Until("Soul Cabin");
		await app.Until("G709 Galley");
		// Other Beacon is on the BLE endpoints and answers, yet it must stay off the list; the HID
		// unit is listed through ISERIAL_HID.
		Assert.DoesNotContain("Other Beacon", app.View);
		// The text between the last tap marker before the galley's name and the name must carry
		// Beacon, and the part after the name must hold a disabled Update button.
		Assert.Contains("Beacon", app.View.Split("G709 Galley")[0].Split("tap")[^1]);
		Assert.Contains("button \"Update\" (disabled)", app.View.Split("G709 Galley")[1]);

		await app.Tap("Soul Cabin");
		// The row is the text from the unit's name to the next tap marker; past its first two
		// lines, the next three, trimmed, must equal the first three values of cabin.Levels().
		string row = app.View.Split("Soul Cabin")[1].Split("] tap")[0];
		Assert.Contains("button \"Open\"\n", row);
		Assert.Equal(cabin.Levels().Take(3).Select(l => l.ToString()), row.Split('\n').Skip(2).Take(3).Select(l => l.Trim()));

		// A shorter AdvertisementTimeout lets the stopped unit be reported lost sooner within the
		// 40 shows that Until allows, while the galley keeps answering and stays listed.
		AppX.ISerial.BLE.AdvertisementTimeout = 1500;
		cabin.Stop();
		await app.Until("Soul Cabin", present: false);
		Assert.Contains("G709 Galley", app.View);
	}

	[Fact]
	public async Task OpenRunsTheHandshakeOfTheProduct()
	{
		var classic = Play("SoulV1", "Soul Classic");
		classic.Serial = "SOUL-0103";
		using var app = new AppSession([classic]);
		await app.Open("Soul Classic");
		// The header must show the serial set on the unit next to the version, and the tank list
		// must reach Grey 3.
		await app.Until("SOUL-0103 1.00");
		Assert.Contains("button \"Close\"", app.View);
		Assert.Contains("Grey 3", app.View);
	}

	[Fact]
	public async Task FailedHandshakeOffersDismissAndTheListComesBack()
	{
		var loader = Play("Bootloader", "G709Bootloader");
		var gone = Play("BTP7v1", "G708 Gone");
		using var app = new AppSession([loader, gone]);
		// The loader is played with a product name that the Product enum lacks, and opening it
		// must end in the incomplete-handshake message with a Dismiss button that brings the scan
		// back.
		await app.Open("G709Bootloader");
		await app.Until("Hanshake incomplete.");
		await app.Click("Dismiss");
		await app.Until("<<< busy >>>");

		await app.Until("G708 Gone");
		await app.Tap("G708 Gone");
		// Stopping the unit after it is selected but before Open makes the port's connect fail, so
		// its Port error result must show, and dismissing it must bring back the list with the
		// loader still on it.
		gone.Stop();
		await app.Click("Open", "G708 Gone");
		await app.Until("Port error");
		await app.Click("Dismiss");
		Assert.Contains("G709Bootloader", await app.Until("<<< busy >>>"));
	}

	/// <summary>
	/// Collects the GTank controls in visual-tree order on the UI thread and blocks on the result;
	/// the tests index them by tank position, so index 3 is Fresh 2 and index 4 is Grey 2.
	/// </summary>
	private static IEnumerable<GTank> Tanks(AppSession app) => app.Host.RunOnUI(() =>
		((IVisualTreeElement)AppX.Page).GetVisualTreeDescendants().OfType<GTank>().ToList()).Result;

	[Fact]
	public async Task DeviceViewFollowsTheUnitAndCloses()
	{
		var unit = Play("SoulV2", "Soul Cabin");
		using var app = new AppSession([unit]);
		await app.Open("Soul Cabin");
		await app.Until("SN0001 1.00");
		string level = app.View.Split("Fresh 1")[1].Split('\n')[1];
		// The line after Fresh 1 is its level, so waiting until the first level read no longer
		// follows it shows that the view took a later level.
		await app.Until("Fresh 1\n" + level, present: false);
		// This product must not offer the Always on setting, unlike the BTP7v1 in
		// DisplaySettingsKeyWriteAndReload.
		Assert.DoesNotContain("Always on", app.View);

		await app.Tap("Grey 2");
		// Tapping Grey 2 must select only the fifth tank, index 4.
		Assert.Equal([false, false, false, false, true, false, false, false], Tanks(app).Select(t => t.IsSelected));
		await app.Click("Calibrate");
		// Calibrate sends CAL, and the alert must carry the unit's OK answer.
		Assert.Contains("OK LPG calibrated", await app.Alert("Calibration OK"));

		await app.Click("Close");
		await app.Until("<<< busy >>>");
		await app.Until("Soul Cabin");
	}

	[Fact]
	public async Task ViewEndsWhenTheWindowLeavesOrTheUnitIsLost()
	{
		var unit = Play("SoulV2", "Soul Cabin");
		using var app = new AppSession([unit]);
		await app.Open("Soul Cabin");
		await app.Until("Calibrate");
		// Pausing with a unit open must end the device view as well as the scan; after resume the
		// unit is opened again, and stopping it must bring the scan back without a Close.
		Assert.DoesNotContain("<<< busy >>>", await app.Do("pause"));
		Assert.DoesNotContain("Calibrate", app.View);
		await app.Do("resume");
		await app.Open("Soul Cabin");
		await app.Until("Calibrate");
		unit.Stop();
		await app.Until("<<< busy >>>");
	}

	[Fact]
	public async Task DisplaySettingsKeyWriteAndReload()
	{
		var unit = Play("BTP7v1", "G709 Galley");
		using var app = new AppSession([unit]);
		await app.Open("G709 Galley");
		await app.Until("Always on");
		// Ticks the first unticked box below the Always on line; the written CFG must then carry
		// C4PMode true.
		await app.Act("[ ]", "Always on");
		await app.Click("Key");
		foreach (string key in new[] { "3", "0", "0", "OK" })
			await app.Click(key);
		// Keying 3, 0, 0 and OK stores 300, shown in hex as 12C; keying 9 and then Cancel must
		// leave 12C.
		await app.Click("Key: 12C");
		await app.Click("9");
		await app.Click("Cancel");
		Assert.Contains("button \"Key: 12C\"", app.View);
		// Unticking Fresh 2 must mark the fourth tank modified, and after Write the unit's CFG
		// must hold it disabled with Type 0, Fresh.
		await app.Act("[x]", "Fresh 2");
		Assert.True(Tanks(app).ElementAt(3).IsModified);

		await app.Click("Write");
		await app.Alert("OK settings saved");
		string cfg = unit.Answer("CFG");
		Assert.Contains("\"C4PMode\":true", cfg);
		Assert.Contains("\"SaveKey\":300", cfg);
		Assert.Contains("\"Name\":\"Fresh 2\",\"Type\":0,\"Enabled\":false", cfg);
		Assert.DoesNotContain(Tanks(app), t => t.IsModified);

		await app.Act("slider", text: "40");
		Assert.Contains("BR 40", app.View);
		await app.Click("Reload");
		// Reload rereads CFG, so the slider's unwritten 40 gives way to the 128 the unit holds.
		Assert.Contains("BR 128", app.View);
	}

	[Fact]
	public async Task LpgCalibrationShowsTheUnitsAnswer()
	{
		using var app = new AppSession([Play("BTP9", "G708 Coach", 7)]);
		await app.Open("G708 Coach");
		await app.Until("Calibrate");
		await app.Click("Calibrate");
		// The unit answers CAL with an ERR line, which Query treats as failure while LastResponse
		// keeps the text, so the failure alert must carry the unit's answer.
		Assert.Contains("ERR LPG tank is off", await app.Alert("Calibration failed"));
	}

	[Fact]
	public async Task PresetsSaveLoadAndRefuseOtherFiles()
	{
		string dir = Directory.CreateTempSubdirectory().FullName;
		Environment.SetEnvironmentVariable("FILESAVER_DIR", dir);
		// The invariant short date has slashes, which a file name can't hold.
		System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
		using var app = new AppSession([Play("SoulV2", "Soul Cabin")]);
		await app.Open("Soul Cabin");
		await app.Until("SN0001");
		await app.Click("Save");
		string preset = Assert.Single(Directory.GetFiles(dir, "*.s7x"));
		// The replaced text matches the saved file's indented layout exactly, so after loading
		// only Grey 1, index 1, must differ from the unit and count as modified.
		File.WriteAllText(preset, File.ReadAllText(preset).Replace("\"Name\": \"Grey 1\",\n      \"Type\": 1,\n      \"Enabled\": true", "\"Name\": \"Grey 1\",\n      \"Type\": 1,\n      \"Enabled\": false"));

		// AskPath gives the path that the file picker would.
		app.Host.AskPath = () => preset;
		await app.Click("Load");
		await app.Alert("Preset Loaded");
		Assert.Equal([false, true, false, false, false, false, false, false], Tanks(app).Select(t => t.IsModified));

		string other = Path.Combine(dir, "preset.txt");
		// A .txt file holding "{}" must be refused with the Invalid Preset File alert.
		File.WriteAllText(other, "{}");
		app.Host.AskPath = () => other;
		await app.Click("Load");
		await app.Alert("Invalid Preset File");
	}

	[Fact]
	public async Task FirmwareUpdateSendsTheChosenFile()
	{
		var unit = Play("BTP7v1", "G709 Galley");
		using var app = new AppSession([unit]);
		await app.Until("G709 Galley");
		await app.Tap("G709 Galley");
		// An empty path must send nothing, so the unit's Firmware stays empty.
		app.Host.AskPath = () => "";
		await app.Click("Update", "G709 Galley");
		await app.Until("No file chosen, nothing sent.");
		await app.Click("Close");
		Assert.Empty(unit.Firmware);

		string file = Path.GetTempFileName();
		// 3000 bytes of i * 7 cut to a byte (i = 37 gives 259, kept as 3); the expected answer
		// holds the byte sum masked to 16 bits as four hex digits.
		var image = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
		File.WriteAllBytes(file, image);
		app.Host.AskPath = () => file;
		await app.Until("G709 Galley");
		await app.Tap("G709 Galley");
		await app.Click("Update", "G709 Galley");
		await app.Until($"OK received 3000 bytes, checksum {image.Sum(b => b) & 0xFFFF:X4}");
		Assert.Equal(image, unit.Firmware);
		await app.Click("Close");
		await app.Until("<<< busy >>>");
	}

	[Fact]
	public async Task RemoteNodeReachesAUnitThroughADeviceNode()
	{
		var unit = Play("SoulV2", "Soul Cabin");
		using var app = new AppSession([unit]);
		await app.Tap("seelevel_logo");
		Assert.Contains("Remote Access Mode", app.View);
		await app.Open("Soul Cabin");
		// 70000 is above the largest TCP port, 65535, so the app must refuse the address.
		await app.Act("entry \"21000\"", text: "70000");
		await app.Click("Open");
		await app.Until("Not a valid address port");
		await app.Click("Cancel");

		ushort port = FreePort();
		await app.Open("Soul Cabin");
		await app.Act("entry \"remote-node.example\"", text: "127.0.0.1");
		await app.Act("entry \"21000\"", text: port.ToString());
		Assert.Contains("button \"Remote Node\"", app.View);
		await app.Click("Open");
		await app.Until("Waiting for a device node");

		var node = new ISerialMP.RemotePort.Device(new ISerialMP.Socket.DeviceRecord("127.0.0.1", port, false, false),
			new UniversalDeviceRecord(IType.BLE, "127.0.0.1", (ushort)unit.Port, unit.Name));
		Assert.True((await node.Open()).Result);
		await app.Until("SN0001 1.00");
		await app.Click("Close");
		await app.Until("Soul Cabin");
		// The node is closed after the app's Close, which ends the bridge to the unit.
		node.Close();
	}

	[Fact]
	public async Task ThemeAndTabletLayout()
	{
		using (var app = new AppSession([]))
		{
			Assert.Contains("image seelevel_logo_w.png", await app.Do("theme dark"));
			// The dark theme must switch to the white logo and a white border stroke.
			Assert.Same(Brush.White, AppX.DefaultBorderStroke);
		}
		Environment.SetEnvironmentVariable("CONSOLEHOST_IDIOM", "Tablet");
		Environment.SetEnvironmentVariable("CONSOLEHOST_DISPLAY", "1600x2560@2");
		try
		{
			using var tablet = new AppSession([]);
			var border = await tablet.Host.RunOnUI(() => AppX.Page.FindByName<Border>("mainBorder"));
			Assert.Equal(1.6, AppX.Scale, 3);
			// With this idiom and display the expected scale is 1.6, so the main border is 720 ×
			// 1.6 = 1152 tall and its content is scaled by 1.6.
			Assert.Equal(720 * 1.6, border.HeightRequest, 3);
			Assert.Equal(1.6, border.Content!.Scale, 3);
		}
		finally
		{
			// Resetting these keeps later sessions on the default idiom and display.
			Environment.SetEnvironmentVariable("CONSOLEHOST_IDIOM", "Unknown");
			Environment.SetEnvironmentVariable("CONSOLEHOST_DISPLAY", null);
		}
	}
}
