// The device stand-in's start: dotnet run --project stubs/G70xDevice -- <port> <product> <name> [options]
// options: serial=SN, version=V, vidpid=0483:5750, beacon, update, off=7 (tanks that are off, comma separated)
namespace G70xDevice;

public static class Program
{
	public static void Main(string[] args)
	{
		if (args.Length < 3)
		{
			Console.Error.WriteLine("usage: <port> <product> <name> [serial=SN] [version=V] [vidpid=VVVV:PPPP] [beacon] [update] [off=i,j]");
			Environment.Exit(2);
		}
		var options = args.Skip(3).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
		var off = options.TryGetValue("off", out string? o) ? o.Split(',').Select(int.Parse) : null;
		var unit = new Unit(int.Parse(args[0]), args[1], args[2], off)
		{
			Beacon = options.ContainsKey("beacon"),
			UpdateAvailable = options.ContainsKey("update"),
		};
		if (options.TryGetValue("serial", out string? serial)) unit.Serial = serial;
		if (options.TryGetValue("version", out string? version)) unit.Version = version;
		if (options.TryGetValue("vidpid", out string? vidpid)) unit.VidPid = vidpid;
		unit.Start();
		Console.WriteLine($"{unit.Product} unit \"{unit.Name}\" on 127.0.0.1:{unit.Port}");
		Thread.Sleep(Timeout.Infinite);
	}
}
