using System.Text.RegularExpressions;
using ConsoleHost;
using G70xDevice;

namespace G70xToolMP.Tests;

/// <summary>The app in the console host, with units for its scanners, driven through the host's text view.</summary>
sealed class AppSession : IDisposable
{
	public readonly Host Host;
	public readonly List<Unit> Units = new();
	public string View { get; private set; } = "";

	// The app and the host wait by blocking pool threads; two cores start with too few of them.
	static AppSession() => ThreadPool.SetMinThreads(32, 32);

	public AppSession(Unit[] ble, params Unit[] hid)
	{
		Units.AddRange(ble.Concat(hid));
		Environment.SetEnvironmentVariable("ISERIAL_BLE", string.Join(",", ble.Select(u => $"127.0.0.1:{u.Port}")));
		Environment.SetEnvironmentVariable("ISERIAL_HID", string.Join(",", hid.Select(u => $"127.0.0.1:{u.Port}")));
		Host = Host.Start();
		View = Host.Show();
	}

	public async Task<string> Do(string command) => View = await Host.Do(command);

	/// <summary>Shows the page until the text is there (or gone), for at most 20 s.</summary>
	public async Task<string> Until(string text, bool present = true)
	{
		for (int i = 0; i < 40 && View.Contains(text) != present; i++)
			await Do("show");
		Assert.True(View.Contains(text) == present, $"'{text}' {(present ? "missing from" : "still in")}:\n{View}");
		return View;
	}

	public async Task<string> Alert(string text)
	{
		for (int i = 0; i < 100 && !Host.Alerts.Any(a => a.Contains(text)); i++)
			await Task.Delay(100);
		return Assert.Single(Host.Alerts, a => a.Contains(text));
	}

	private string[] Lines => View.Split('\n');

	private static int Number(string line) => int.Parse(Regex.Match(line, @"^\s*\[(\d+)\]").Groups[1].Value);

	/// <summary>Taps the tappable item whose content holds the text.</summary>
	public Task<string> Tap(string text)
	{
		var lines = Lines;
		int at = Array.FindIndex(lines, l => l.Contains(text));
		Assert.True(at >= 0, $"'{text}' not in:\n{View}");
		int tap = Array.FindLastIndex(lines, at, l => Regex.IsMatch(l, @"^\s*\[\d+\] tap"));
		return Do(Number(lines[tap]).ToString());
	}

	/// <summary>Acts on the first numbered item that holds what, below the line that holds after.</summary>
	public Task<string> Act(string what, string? after = null, string? text = null)
	{
		var lines = Lines;
		int from = after == null ? 0 : Array.FindIndex(lines, l => l.Contains(after));
		int at = Array.FindIndex(lines, Math.Max(from, 0), l => l.Contains(what) && Regex.IsMatch(l, @"^\s*\[\d+\]"));
		Assert.True(from >= 0 && at >= 0, $"'{what}' below '{after}' not in:\n{View}");
		return Do(Number(lines[at]) + (text == null ? "" : " " + text));
	}

	public Task<string> Click(string button, string? after = null) => Act($"button \"{button}\"", after);

	/// <summary>Selects a listed unit and opens it.</summary>
	public async Task<string> Open(string name)
	{
		await Until(name);
		await Tap(name);
		return await Click("Open", name);
	}

	public void Dispose()
	{
		Host.Dispose();
		Units.ForEach(u => u.Stop());
	}
}
