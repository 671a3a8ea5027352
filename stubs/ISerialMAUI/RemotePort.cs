// Stand-in for the ISerialMAUI library's remote ports: a remote node (Terminal) waits on a TCP
// endpoint for a device node (Device), which bridges a local unit's port to it byte for byte.
using System.Net;
using System.Net.Sockets;

namespace ISerialMP.RemotePort
{
	/// <summary>The remote node's port: a unit reached through a device node.</summary>
	public class Terminal : ISerial
	{
		private readonly UniversalDeviceRecord record;
		private TcpListener? listener;

		/// <summary>How long Open waits for a device node, in ms.</summary>
		public int WaitTimeout { get; set; } = 120000;

		public Terminal(UniversalDeviceRecord record_) => record = record_;

		public override async Task<OperationResult> Open()
		{
			try
			{
				listener = new TcpListener(IPAddress.Parse(record.Host), record.Port);
				listener.Start();
				Log($"Waiting for a device node on {record.Host}:{record.Port}");
				var client = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromMilliseconds(WaitTimeout));
				client.NoDelay = true;
				Attach(client.GetStream());
				Log($"Device node connected from {client.Client.RemoteEndPoint}");
				return new OperationResult(true, "Open");
			}
			catch (Exception ex)
			{
				string why = ex is TimeoutException ? "No device node connected" : ex.Message;
				Log(why);
				return new OperationResult(false, why);
			}
			finally
			{
				listener?.Stop();
			}
		}
	}

	/// <summary>The device node: shares a local unit with a remote node until Close.</summary>
	public class Device
	{
		private readonly UniversalDeviceRecord remote;
		private readonly UniversalDeviceRecord local;
		private ISerial? port;
		private TcpClient? client;

		public event EventHandler<string>? LogEvent;

		public Device(UniversalDeviceRecord remote_, UniversalDeviceRecord local_)
		{
			remote = remote_;
			local = local_;
		}

		private void Log(string text) => LogEvent?.Invoke(this, text + Environment.NewLine);

		public async Task<OperationResult> Open()
		{
			port = local.MakePort;
			port.LogEvent += (s, text) => LogEvent?.Invoke(this, text);
			var opened = await port.Open();
			if (!opened.Result)
				return opened;
			client = new TcpClient { NoDelay = remote.NoDelay };
			try
			{
				await client.ConnectAsync(remote.Host, remote.Port);
			}
			catch (Exception ex)
			{
				Log($"Can't reach the remote node: {ex.Message}");
				Close();
				return new OperationResult(false, ex.Message);
			}
			Log($"Connected to the remote node {remote.Host}:{remote.Port}");
			Log($"Bridging {local.Description} to the remote node");
			var unit = port.Stream!;
			var node = client.GetStream();
			_ = Task.WhenAny(unit.CopyToAsync(node), node.CopyToAsync(unit)).ContinueWith(_ => Close());
			return new OperationResult(true, "Bridging");
		}

		public void Close()
		{
			if (client != null)
			{
				client.Dispose();
				client = null;
				Log("Bridge closed");
			}
			port?.Close();
		}
	}
}
