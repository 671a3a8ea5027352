// Stand-in for the ISerialMAUI serial-port library: a port here is a TCP connection to a unit
// (see stubs/G70xDevice) that carries one text line each way.
using System.Net.Sockets;
using System.Text;

namespace ISerialMP
{
	public enum IType { BLE, HID, Socket }

	public enum DevicePresence { Available, Connected, Lost }

	public enum ConnectionState { Connected, Connecting, Disconnecting, Disconnected }

	public record OperationResult(bool Result, string String);

	public static class Util
	{
		/// <summary>Where the library writes its log; the text carries its own line ends.</summary>
		public static Action<string>? LogHandler { get; set; }

		public static void Log(string text) => LogHandler?.Invoke(text + Environment.NewLine);

		/// <summary>Posts to ISerial.UIContext, or runs at once when there is none.</summary>
		public static void Raise(Action action)
		{
			if (ISerial.UIContext is SynchronizationContext ui)
				ui.Post(_ => action(), null);
			else
				action();
		}
	}

	public abstract class ISerial
	{
		public static SynchronizationContext? UIContext { get; set; }

		private readonly SemaphoreSlim busy = new(1, 1);
		private readonly StringBuilder pending = new();
		private int closed;

		internal NetworkStream? Stream { get; private set; }

		public event EventHandler<string>? LogEvent;

		/// <summary>Raised through UIContext when the port opens and when its connection ends.</summary>
		public event EventHandler<ConnectionState>? StateChanged;

		/// <summary>How long Request waits for an answer, in ms.</summary>
		public int Timeout { get; set; } = 3000;

		public abstract Task<OperationResult> Open();

		protected void Log(string text) => LogEvent?.Invoke(this, text + Environment.NewLine);

		protected void Attach(NetworkStream stream)
		{
			Stream = stream;
			closed = 0;
			Util.Raise(() => StateChanged?.Invoke(this, ConnectionState.Connected));
		}

		public virtual void Close()
		{
			Stream?.Dispose();
			if (Stream != null && Interlocked.Exchange(ref closed, 1) == 0)
			{
				Log("Port closed");
				Util.Raise(() => StateChanged?.Invoke(this, ConnectionState.Disconnected));
			}
		}

		/// <summary>Drops whatever the unit sent that nobody asked for.</summary>
		public void Clear()
		{
			pending.Clear();
			var buf = new byte[256];
			while (Stream?.DataAvailable == true && Stream.Read(buf) > 0) { }
		}

		/// <summary>
		/// Sends one line, then the payload if there is one, and gives the unit's answer line; null when
		/// the unit did not answer in time. A connection that ends closes the port.
		/// </summary>
		public async Task<string?> Request(string line, byte[]? payload = null)
		{
			await busy.WaitAsync();
			try
			{
				if (Stream == null || closed == 1)
					return null;
				await Stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
				if (payload != null)
					await Stream.WriteAsync(payload);
				return await ReadLine(Stream, pending, Timeout);
			}
			catch (OperationCanceledException)
			{
				return null;
			}
			catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
			{
				Close();
				return null;
			}
			finally
			{
				busy.Release();
			}
		}

		internal static async Task<string> ReadLine(Stream stream, StringBuilder pending, int timeout)
		{
			using var cts = new CancellationTokenSource(timeout);
			var buf = new byte[1];
			while (true)
			{
				if (await stream.ReadAsync(buf, cts.Token) == 0)
					throw new IOException("The unit closed the connection");
				if (buf[0] == '\n')
				{
					string line = pending.ToString().TrimEnd('\r');
					pending.Clear();
					return line;
				}
				pending.Append((char)buf[0]);
			}
		}
	}

	/// <summary>A port to a unit at a TCP endpoint.</summary>
	internal class TcpPort : ISerial
	{
		private readonly UniversalDeviceRecord record;

		public TcpPort(UniversalDeviceRecord record_) => record = record_;

		public override async Task<OperationResult> Open()
		{
			var client = new TcpClient { NoDelay = record.NoDelay };
			try
			{
				client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, record.KeepAlive);
				await client.ConnectAsync(record.Host, record.Port).WaitAsync(TimeSpan.FromMilliseconds(Timeout));
			}
			catch (Exception ex)
			{
				client.Dispose();
				Log($"Can't open {record.Description}: {ex.Message}");
				return new OperationResult(false, $"Port error: {ex.Message}");
			}
			Attach(client.GetStream());
			Log($"Opened {record.Description} at {record.Host}:{record.Port}");
			return new OperationResult(true, "Open");
		}
	}
}
