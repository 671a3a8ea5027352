// Platform stand-in (the console host): shows the app's top page as text and reads commands from stdin.
namespace ConsoleHost;

public static class Program
{
	public static int Main()
	{
		using var host = Host.Start(Console.WriteLine);
		Console.WriteLine(host.Show());
		while (Console.ReadLine() is { } line)
		{
			if (line.Trim() == "quit")
				break;
			Console.WriteLine($"> {line}");
			Console.WriteLine(host.Do(line).GetAwaiter().GetResult());
		}
		Console.WriteLine("> quit");
		return 0;
	}
}
