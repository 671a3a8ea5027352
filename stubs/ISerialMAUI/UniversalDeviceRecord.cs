// Stand-in for the ISerialMAUI serial-port library: what a scanner found, and the port to it.
using System.ComponentModel;

namespace ISerialMP
{
	public readonly record struct VidPidPair(ushort Vid, ushort Pid)
	{
		public static readonly VidPidPair STM_HID_CubeMX = new(0x0483, 0x5750);

		public static VidPidPair Parse(string text)
		{
			var parts = text.Split(':');
			return new VidPidPair(Convert.ToUInt16(parts[0], 16), Convert.ToUInt16(parts[1], 16));
		}
	}

	public class UniversalDeviceRecord : INotifyPropertyChanged
	{
		private string description;

		public event PropertyChangedEventHandler? PropertyChanged;

		/// <summary>The unit's address: the TCP endpoint that plays it.</summary>
		public string Host { get; }
		public ushort Port { get; }
		public IType PortType { get; }
		public bool NoDelay { get; }
		public bool KeepAlive { get; }
		public DevicePresence DeviceEvent { get; set; }
		public bool IsSelected { get; set; }

		public string Description
		{
			get => description;
			set { description = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Description))); }
		}

		/// <summary>A new, closed port to the unit.</summary>
		public ISerial MakePort => new TcpPort(this);

		public UniversalDeviceRecord(IType type, string host, ushort port, string description_, bool noDelay = true, bool keepAlive = false)
		{
			PortType = type;
			Host = host;
			Port = port;
			description = description_;
			NoDelay = noDelay;
			KeepAlive = keepAlive;
		}

		public UniversalDeviceRecord(UniversalDeviceRecord r)
			: this(r.PortType, r.Host, r.Port, r.Description, r.NoDelay, r.KeepAlive)
		{
			DeviceEvent = r.DeviceEvent;
			IsSelected = r.IsSelected;
		}

		public override bool Equals(object? obj) => obj is UniversalDeviceRecord r && r.Host == Host && r.Port == Port;

		public override int GetHashCode() => HashCode.Combine(Host, Port);
	}
}

namespace ISerialMP.Socket
{
	public class DeviceRecord : UniversalDeviceRecord
	{
		public DeviceRecord(string host, ushort port, bool noDelay, bool keepAlive)
			: base(IType.Socket, host, port, $"{host}:{port}", noDelay, keepAlive) { }
	}
}
