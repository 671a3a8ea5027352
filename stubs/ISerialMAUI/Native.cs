// Stand-in for the ISerialMAUI serial-port library's BLE and USB HID scanners. There is no radio or
// USB bus here: the units are the device stand-ins whose host:port endpoints ISERIAL_BLE and
// ISERIAL_HID list (comma separated). Each is polled about once a second with the ADV line.
using System.Net.Sockets;
using System.Text;

namespace ISerialMP.Interop
{
	public class INative
	{
		public NativeBLE BLE { get; } = new("ISERIAL_BLE");
		public NativeHID HID { get; } = new("ISERIAL_HID");
	}

	/// <summary>What a unit's ADV answer says: "VID:PID manufacturer-data-hex name".</summary>
	public record Advertisement(string Host, ushort Port, VidPidPair VidPid, byte[] ManufacturerData, string Name);

	public abstract class Scanner<TFilter>
	{
		private readonly string setting;
		private CancellationTokenSource? run;

		protected Scanner(string setting_) => setting = setting_;

		public List<TFilter> ScanFilters { get; } = new();
		/// <summary>How long a unit may stay silent before it is reported gone, in ms.</summary>
		public int AdvertisementTimeout { get; set; } = 5000;
		public bool ScannerRunning => run != null;

		public event EventHandler<UniversalDeviceRecord>? NewDeviceDiscovered;

		protected abstract bool Passes(Advertisement ad);
		protected abstract UniversalDeviceRecord MakeRecord(Advertisement ad);

		public bool StartScanner()
		{
			if (run != null)
				return false;
			run = new CancellationTokenSource();
			_ = Poll(run.Token);
			return true;
		}

		public virtual void StopScanner()
		{
			run?.Cancel();
			run = null;
		}

		private async Task Poll(CancellationToken token)
		{
			var endpoints = (Environment.GetEnvironmentVariable(setting) ?? "")
				.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			var lastSeen = new Dictionary<string, (DateTime When, UniversalDeviceRecord Record)>();
			while (!token.IsCancellationRequested)
			{
				foreach (string endpoint in endpoints)
				{
					Advertisement? ad = await Advertise(endpoint, token);
					if (ad != null && Passes(ad))
					{
						var record = MakeRecord(ad);
						lastSeen[endpoint] = (DateTime.Now, record);
						Report(record, DevicePresence.Available, token);
					}
					else if (lastSeen.TryGetValue(endpoint, out var seen) && (DateTime.Now - seen.When).TotalMilliseconds > AdvertisementTimeout)
					{
						lastSeen.Remove(endpoint);
						Report(new UniversalDeviceRecord(seen.Record), DevicePresence.Lost, token);
					}
				}
				try { await Task.Delay(1000, token); } catch (OperationCanceledException) { }
			}
		}

		private void Report(UniversalDeviceRecord record, DevicePresence presence, CancellationToken token)
		{
			record.DeviceEvent = presence;
			Util.Raise(() => { if (!token.IsCancellationRequested) NewDeviceDiscovered?.Invoke(this, record); });
		}

		/// <summary>Asks one endpoint for its advertisement; null when nothing answers.</summary>
		public static async Task<Advertisement?> Advertise(string endpoint, CancellationToken token)
		{
			try
			{
				int colon = endpoint.LastIndexOf(':');
				string host = endpoint[..colon];
				ushort port = ushort.Parse(endpoint[(colon + 1)..]);
				using var client = new TcpClient();
				using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
				cts.CancelAfter(1000);
				await client.ConnectAsync(host, port, cts.Token);
				var stream = client.GetStream();
				await stream.WriteAsync(Encoding.UTF8.GetBytes("ADV\n"), cts.Token);
				string[] parts = (await ISerial.ReadLine(stream, new StringBuilder(), 1000)).Split(' ', 3);
				return new Advertisement(host, port, VidPidPair.Parse(parts[0]), Convert.FromHexString(parts[1]), parts[2]);
			}
			catch (Exception)
			{
				return null;
			}
		}
	}

	public class NativeBLE : Scanner<string>
	{
		public class DeviceRecord : UniversalDeviceRecord
		{
			public List<byte> ManufacturerData { get; }

			public DeviceRecord(Advertisement ad) : base(IType.BLE, ad.Host, ad.Port, ad.Name)
				=> ManufacturerData = new List<byte>(ad.ManufacturerData);
		}

		public event EventHandler? BLEScanEnded;

		public NativeBLE(string setting) : base(setting) { }

		protected override bool Passes(Advertisement ad) => ScanFilters.Count == 0 || ScanFilters.Any(ad.Name.Contains);

		protected override UniversalDeviceRecord MakeRecord(Advertisement ad) => new DeviceRecord(ad);

		public override void StopScanner()
		{
			base.StopScanner();
			Util.Raise(() => BLEScanEnded?.Invoke(this, EventArgs.Empty));
		}
	}

	public class NativeHID : Scanner<VidPidPair>
	{
		public NativeHID(string setting) : base(setting) { }

		protected override bool Passes(Advertisement ad) => ScanFilters.Count == 0 || ScanFilters.Contains(ad.VidPid);

		protected override UniversalDeviceRecord MakeRecord(Advertisement ad) => new UniversalDeviceRecord(IType.HID, ad.Host, ad.Port, ad.Name);
	}
}
