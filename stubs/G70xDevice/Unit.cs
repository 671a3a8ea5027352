// The device stand-in: plays one tank-level monitor unit on a TCP port of 127.0.0.1 and answers the
// units' line protocol (VER, SER, DIAG, CFG, SET, LVL, CAL, ADV, FW) from the state it keeps.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace G70xDevice;

public class Unit
{
	private static readonly string[] tankNames = { "Fresh 1", "Grey 1", "Black 1", "Fresh 2", "Grey 2", "Black 2", "Grey 3", "LPG" };
	private static readonly int[] tankTypes = { 0, 1, 2, 0, 1, 2, 1, 3 };

	private readonly object gate = new();
	private readonly DateTime started = DateTime.Now;
	private readonly TcpListener listener;
	private readonly List<TcpClient> clients = new();
	private JsonObject settings;

	public string Product { get; }
	public string Name { get; }
	public string Version { get; set; } = "1.00";
	public string Serial { get; set; } = "SN0001";
	public bool Beacon { get; set; }
	public bool UpdateAvailable { get; set; }
	public string VidPid { get; set; } = "0483:5750";
	public byte[] Firmware { get; private set; } = Array.Empty<byte>();
	public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

	/// <summary>A unit with every tank on but the ones named off (0 to 7); port 0 takes a free port.</summary>
	public Unit(int port, string product, string name, IEnumerable<int>? off = null)
	{
		Product = product;
		Name = name;
		var tanks = new JsonArray();
		for (int i = 0; i < 8; i++)
			tanks.Add(new JsonObject { ["Name"] = tankNames[i], ["Type"] = tankTypes[i], ["Enabled"] = off?.Contains(i) != true });
		settings = new JsonObject { ["Brightness"] = 128, ["AlwaysOnDisplay"] = false, ["C4PMode"] = false, ["SaveKey"] = 0, ["Tanks"] = tanks };
		listener = new TcpListener(IPAddress.Loopback, port);
	}

	public void Start()
	{
		listener.Start();
		_ = Task.Run(async () =>
		{
			while (true)
			{
				TcpClient client;
				try { client = await listener.AcceptTcpClientAsync(); }
				catch (Exception) { return; }
				lock (clients)
					clients.Add(client);
				_ = Serve(client);
			}
		});
	}

	/// <summary>Goes silent as a unit that is switched off: no new connection, and the open ones end.</summary>
	public void Stop()
	{
		listener.Stop();
		lock (clients)
			clients.ToList().ForEach(c => c.Dispose());
	}

	private async Task Serve(TcpClient client)
	{
		using (client)
		{
			var stream = client.GetStream();
			var line = new StringBuilder();
			var one = new byte[1];
			try
			{
				while (await stream.ReadAsync(one) > 0)
				{
					if (one[0] != '\n')
					{
						line.Append((char)one[0]);
						continue;
					}
					string request = line.ToString().TrimEnd('\r');
					line.Clear();
					string answer = request.StartsWith("FW ") ? await ReceiveFirmware(stream, request) : Answer(request);
					await stream.WriteAsync(Encoding.UTF8.GetBytes(answer + "\n"));
				}
			}
			catch (IOException) { }
			finally
			{
				lock (clients)
					clients.Remove(client);
			}
		}
	}

	private async Task<string> ReceiveFirmware(NetworkStream stream, string request)
	{
		if (!int.TryParse(request[3..], out int size) || size < 0)
			return "ERR bad size";
		var image = new byte[size];
		await stream.ReadExactlyAsync(image);
		lock (gate)
			Firmware = image;
		return $"OK received {size} bytes, checksum {image.Sum(b => b) & 0xFFFF:X4}";
	}

	/// <summary>Levels rise a point a second from where each tank started; a tank that is off reads 0.</summary>
	public int[] Levels()
	{
		int seconds = (int)(DateTime.Now - started).TotalSeconds;
		lock (gate)
			return Enumerable.Range(0, 8).Select(i => IsOn(i) ? (i * 12 + seconds) % 101 : 0).ToArray();
	}

	/// <summary>Whether tank i (0 to 7) is on; callers hold gate.</summary>
	private bool IsOn(int i) => (bool)settings["Tanks"]![i]!["Enabled"]!;

	public string Answer(string request)
	{
		string[] parts = request.Split(' ', 2);
		bool soulV1 = Product == "SoulV1";
		lock (gate)
		{
			switch (parts[0])
			{
				case "VER": return $"{Product} {Version}";
				case "SER": return soulV1 ? "ERR no serial query on this product" : Serial;
				case "DIAG": return soulV1 ? $"OK {Serial} up {(int)(DateTime.Now - started).TotalSeconds}s" : "ERR no diagnostics on this product";
				case "CFG": return settings.ToJsonString();
				case "SET": return Set(parts.Length > 1 ? parts[1] : "");
				case "LVL": return string.Join(' ', Levels());
				case "CAL":
					return IsOn(7) ? $"OK LPG calibrated at {Levels()[7]}%" : "ERR LPG tank is off";
				case "ADV": return $"{VidPid} {Convert.ToHexString(Advertisement())} {Name}";
				default: return "ERR unknown request";
			}
		}
	}

	/// <summary>Takes the settings that the JSON names; the rest stay.</summary>
	private string Set(string json)
	{
		try
		{
			if (JsonNode.Parse(json) is not JsonObject given)
				return "ERR settings expected";
			foreach (var (key, value) in given.ToList())
			{
				if (!settings.ContainsKey(key))
					return $"ERR unknown setting {key}";
				settings[key] = value?.DeepClone();
			}
			return "OK settings saved";
		}
		catch (Exception ex)
		{
			return "ERR " + ex.Message;
		}
	}

	/// <summary>Company id, flags (0x80 beacon, 0x40 update available), the 8 tank states (level, 255 when off), 3 spare bytes.</summary>
	private byte[] Advertisement()
	{
		var data = new byte[14];
		data[0] = 0xFF;
		data[1] = 0xFF;
		data[2] = (byte)((Beacon ? 0x80 : 0) | (UpdateAvailable ? 0x40 : 0));
		int[] levels = Levels();
		for (int i = 0; i < 8; i++)
			data[3 + i] = IsOn(i) ? (byte)levels[i] : (byte)255;
		return data;
	}
}
