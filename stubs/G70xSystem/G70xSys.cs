// Stand-in for the units' protocol library (G70xSystem). Each query is one text line to the unit
// and one line back (see stubs/G70xDevice): VER, SER, DIAG, CFG, SET, LVL, CAL and FW.
using System.Text.Json;
using System.Text.Json.Serialization;
using ISerialMP;

namespace G70xSystem
{
	/// <summary>Every product name the app uses; two names of one product share a value.</summary>
	public enum Product
	{
		Unknown,
		SoulV1, Soul_V1 = SoulV1,
		BTP7v1, BTP7_Controller = BTP7v1,
		BTP9, BPT7_Test_Bench = BTP9,
		SoulV2, Soul_V2 = SoulV2,
	}

	public enum TankType { Fresh, Grey, Black, LPG }

	public class Tank
	{
		public string Name { get; set; } = "";
		public TankType Type { get; set; }
		public bool Enabled { get; set; }

		public void Import(Tank t)
		{
			Name = t.Name;
			Type = t.Type;
			Enabled = t.Enabled;
		}

		public override bool Equals(object? obj) => obj is Tank t && t.Name == Name && t.Type == Type && t.Enabled == Enabled;

		public override int GetHashCode() => HashCode.Combine(Name, Type, Enabled);
	}

	/// <summary>The unit's settings as CFG gives them and SET takes them.</summary>
	public record Settings(byte Brightness, bool AlwaysOnDisplay, bool C4PMode, ushort SaveKey, List<Tank> Tanks);

	public class G70xSys
	{
		public class UpdatePacket
		{
			public int[] Levels { get; init; } = new int[8];
		}

		private CancellationTokenSource? poll;

		[JsonIgnore] public ISerial? Port { get; protected set; }
		[JsonIgnore] public OperationResult LastResponse { get; protected set; } = new(false, "");
		public Product Product { get; set; }
		public string VerStr { get; set; } = "";
		public string Serial { get; set; } = "";
		/// <summary>fresh1, grey1, black1, fresh2, grey2, black2, grey3, lpg.</summary>
		public List<Tank> Tanks { get; set; } = new();
		public byte Brightness { get; set; }
		public bool AlwaysOnDisplay { get; set; }
		public bool C4PMode { get; set; }
		public ushort SaveKey { get; set; }

		/// <summary>New levels, raised through ISerial.UIContext while Start polls.</summary>
		public event EventHandler<UpdatePacket>? Update;

		public G70xSys()
		{
			var types = new[] { TankType.Fresh, TankType.Grey, TankType.Black, TankType.Fresh, TankType.Grey, TankType.Black, TankType.Grey, TankType.LPG };
			foreach (var t in types)
				Tanks.Add(new Tank { Type = t, Name = t.ToString() });
		}

		public G70xSys(ISerial port) : this() => Port = port;

		/// <summary>Takes over the port and what was read of a unit.</summary>
		protected G70xSys(G70xSys sys) : this()
		{
			Port = sys.Port;
			Product = sys.Product;
			VerStr = sys.VerStr;
			Serial = sys.Serial;
		}

		/// <summary>Sends one query; an answer starting with ERR, or none, is a failure.</summary>
		protected async Task<string?> Query(string line, byte[]? payload = null)
		{
			Util.Log("> " + line);
			string? answer = Port == null ? null : await Port.Request(line, payload);
			Util.Log("< " + (answer ?? "no answer"));
			bool ok = answer != null && !answer.StartsWith("ERR");
			LastResponse = new OperationResult(ok, answer ?? "No answer from the unit");
			return ok ? answer : null;
		}

		public async Task<bool> GetVersion()
		{
			string? answer = await Query("VER");
			if (answer == null)
				return false;
			var parts = answer.Split(' ', 2);
			Product = Enum.TryParse(parts[0], out Product p) && Enum.IsDefined(p) ? p : Product.Unknown;
			VerStr = parts.Length > 1 ? parts[1] : "";
			return true;
		}

		protected async Task<bool> ReadSerial()
		{
			string? answer = await Query("SER");
			if (answer != null)
				Serial = answer;
			return answer != null;
		}

		/// <summary>Reads CFG; only the tanks unless all is set.</summary>
		protected async Task<bool> ReadSettings(bool all)
		{
			string? answer = await Query("CFG");
			var s = answer == null ? null : JsonSerializer.Deserialize<Settings>(answer);
			if (s == null)
				return false;
			Tanks = s.Tanks;
			if (all)
			{
				Brightness = s.Brightness;
				AlwaysOnDisplay = s.AlwaysOnDisplay;
				C4PMode = s.C4PMode;
				SaveKey = s.SaveKey;
			}
			return true;
		}

		/// <summary>Sends tanks, flags, brightness and key; LastResponse holds the unit's answer.</summary>
		public async Task<bool> Write()
		{
			var s = new Settings(Brightness, AlwaysOnDisplay, C4PMode, SaveKey, Tanks);
			return await Query("SET " + JsonSerializer.Serialize(s)) != null;
		}

		public async Task<bool> CalibrateLPG() => await Query("CAL") != null;

		/// <summary>Sends a firmware image; the unit answers with what it received.</summary>
		public async Task<bool> UpdateFirmware(byte[] image) => await Query($"FW {image.Length}", image) != null;

		/// <summary>Polls the levels until Stop, or until the port's connection ends.</summary>
		public void Start()
		{
			poll?.Cancel();
			poll = new CancellationTokenSource();
			var token = poll.Token;
			Task.Run(async () =>
			{
				while (!token.IsCancellationRequested && Port != null)
				{
					string? answer = await Port.Request("LVL");
					if (answer != null && !token.IsCancellationRequested)
					{
						var packet = new UpdatePacket { Levels = answer.Split(' ').Select(int.Parse).ToArray() };
						Util.Raise(() => Update?.Invoke(this, packet));
					}
					await Task.Delay(500);
				}
			});
		}

		/// <summary>Ends the level poll and closes the port.</summary>
		public void Stop()
		{
			poll?.Cancel();
			Port?.Close();
		}
	}

	public class Soul_V1 : G70xSys
	{
		public Soul_V1(G70xSys sys) : base(sys) { }

		/// <summary>DIAG answers "OK serial …"; the serial is kept.</summary>
		public async Task<bool> GetDiagnostics()
		{
			string? answer = await Query("DIAG");
			if (answer == null)
				return false;
			var parts = answer.Split(' ');
			if (parts.Length > 1)
				Serial = parts[1];
			return true;
		}

		public Task<bool> GetTankConfig() => ReadSettings(false);
	}

	public class Soul_V2 : G70xSys
	{
		public Soul_V2(G70xSys sys) : base(sys) { }

		public Task<bool> GetSerial() => ReadSerial();

		public Task<bool> GetConfiguration() => ReadSettings(true);
	}

	public class BTP7v1 : G70xSys
	{
		public BTP7v1(G70xSys sys) : base(sys) { }

		public Task<bool> GetSerial() => ReadSerial();

		public Task<bool> GetConfiguration() => ReadSettings(true);
	}
}
