using G70xDevice;
using G70xSystem;
using ISerialMP;
using ISerialMP.Interop;
using ISerialMP.RemotePort;

namespace G70xToolMP.Tests;

/// <summary>The rules of the protocol and serial stand-ins that the app's jobs rest on.</summary>
public class LibraryTests
{
	// A popup of an app that a host test ran may still hold the library's log.
	public LibraryTests() => Util.LogHandler = null;

	internal static Unit Play(string product, string name, params int[] off)
	{
		var unit = new Unit(0, product, name, off);
		unit.Start();
		return unit;
	}

	internal static ushort FreePort()
	{
		var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		listener.Start();
		ushort port = (ushort)((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	private static async Task<G70xSys> Connect(Unit unit)
	{
		var port = new UniversalDeviceRecord(IType.BLE, "127.0.0.1", (ushort)unit.Port, unit.Name).MakePort;
		Assert.True((await port.Open()).Result);
		var sys = new G70xSys(port);
		Assert.True(await sys.GetVersion());
		return sys;
	}

	[Fact]
	public async Task ProductNamesAndRefusedQueries()
	{
		var bench = Play("BTP9", "G708 Bench");
		var loader = Play("Bootloader", "G709Bootloader");
		try
		{
			// Both popups' names of one product meet; a name that no popup handles is Unknown.
			Assert.Equal(Product.BPT7_Test_Bench, (await Connect(bench)).Product);
			Assert.Equal(Product.Unknown, (await Connect(loader)).Product);

			// A query the product lacks fails, and its ERR text is the last response.
			var soul = new Soul_V1(await Connect(bench));
			Assert.False(await soul.GetDiagnostics());
			Assert.StartsWith("ERR", soul.LastResponse.String);
			Assert.False(soul.LastResponse.Result);
		}
		finally
		{
			bench.Stop();
			loader.Stop();
		}
	}

	[Fact]
	public async Task HidScannerFiltersByVidPidAndReportsSilence()
	{
		var ours = Play("BTP7v1", "BTP7 USB");
		var other = Play("BTP7v1", "Foreign USB");
		other.VidPid = "1234:5678";
		Environment.SetEnvironmentVariable("TEST_HID", $"127.0.0.1:{ours.Port},127.0.0.1:{other.Port}");
		var hid = new NativeHID("TEST_HID") { AdvertisementTimeout = 1500 };
		hid.ScanFilters.Add(VidPidPair.STM_HID_CubeMX);
		var events = new List<(string, DevicePresence)>();
		hid.NewDeviceDiscovered += (s, r) => { lock (events) events.Add((r.Description, r.DeviceEvent)); };
		Assert.True(hid.StartScanner());
		Assert.False(hid.StartScanner());
		await Task.Delay(1500);
		ours.Stop();
		await Task.Delay(3500);
		hid.StopScanner();
		other.Stop();
		lock (events)
		{
			Assert.Contains(("BTP7 USB", DevicePresence.Available), events);
			Assert.Equal(("BTP7 USB", DevicePresence.Lost), events[^1]);
			Assert.DoesNotContain(events, e => e.Item1 == "Foreign USB");
		}
	}

	[Fact]
	public async Task RemoteNodeGivesUpWithoutDeviceNode()
	{
		var terminal = new Terminal(new ISerialMP.Socket.DeviceRecord("127.0.0.1", FreePort(), false, false)) { WaitTimeout = 300 };
		var result = await terminal.Open();
		Assert.False(result.Result);
		Assert.Equal("No device node connected", result.String);
	}
}
