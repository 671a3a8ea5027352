// Platform stand-in (the console host): runs the app's window on a UI thread and drives it by text commands.
using Microsoft.Extensions.DependencyInjection;

namespace ConsoleHost;

public sealed class Host : IDisposable
{
	readonly UiLoop loop = new();
	readonly TextView view = new();
	readonly List<string> alerts = new();
	Window window = null!;
	bool active, disposed;
	int asking;
	string? askTitle;

	Host() => AskPath = () =>
	{
		Console.WriteLine($"FILE {askTitle}? path (empty = cancel):");
		return Console.ReadLine();
	};

	// an alert's text when it is shown (then it is dismissed)
	public event Action<string>? AlertShown;
	// the FilePicker's question; null or empty cancels
	public Func<string?> AskPath { get; set; }
	public IReadOnlyList<string> Alerts { get { lock (alerts) return alerts.ToList(); } }
	// the top of the modal stack (a popup), else the window's page
	public Page Top => OnUI(TopPage);

	// UI thread, app, window created and activated; returns when the page is loaded and the UI idle
	public static Host Start(Action<string>? onAlert = null)
	{
		var host = new Host();
		host.AlertShown += onAlert;
		host.RunOnUI(host.Boot).GetAwaiter().GetResult();
		for (int i = 0; i < 500 && !host.OnUI(() => host.window.Page?.IsLoaded == true); i++)
			Thread.Sleep(10);
		host.WaitIdle();
		host.Show();
		return host;
	}

	void Boot()
	{
		Platform.Install(typeof(G70xToolMP.MauiProgram).Assembly, this);
		DispatcherProvider.SetCurrent(loop);
		var services = G70xToolMP.MauiProgram.CreateMauiApp().Services;
		var context = new MauiContext(new HostServices(services, Alert));
		window = (Window)services.GetRequiredService<IApplication>().CreateWindow(new ActivationState(context));
		window.Handler = Attach(new WindowHandler(), context);
		window.Page!.Handler = Attach(new PageHandler(), context);
		window.ModalPushing += (_, e) => e.Modal.Handler ??= Attach(new PageHandler(), context);
		((IWindow)window).Created();
		((IWindow)window).Activated();
		active = true;
	}

	static T Attach<T>(T handler, IMauiContext context) where T : IElementHandler
	{
		handler.SetMauiContext(context);
		return handler;
	}

	Page TopPage() => window.Page!.Navigation.ModalStack.LastOrDefault() ?? window.Page!;

	Task<bool> Alert(Page page, AlertArguments a)
	{
		string text = $"ALERT: {a.Title} | {a.Message?.ReplaceLineEndings(" / ")} [{(a.Accept == null ? "" : a.Accept + "/")}{a.Cancel}]";
		lock (alerts)
			alerts.Add(text);
		AlertShown?.Invoke(text);
		return Task.FromResult(false);
	}

	internal async Task<string?> AskAsync(string? title)
	{
		Interlocked.Increment(ref asking);
		try
		{
			askTitle = title;
			return await Task.Run(AskPath);
		}
		finally
		{
			Interlocked.Decrement(ref asking);
		}
	}

	public Task RunOnUI(Action action) => loop.Invoke(() => { action(); return 0; });
	public Task<T> RunOnUI<T>(Func<T> func) => loop.Invoke(func);
	public Task<T> RunOnUI<T>(Func<Task<T>> func) => loop.Invoke(func).Unwrap();

	T OnUI<T>(Func<T> func) => loop.IsDispatchRequired ? loop.Invoke(func).GetAwaiter().GetResult() : func();

	public string Show() => OnUI(() => view.Render(TopPage()));

	// until the UI queue stays idle for 200 ms (at most 10 s, unless a path is being asked for)
	public void WaitIdle()
	{
		var end = DateTime.UtcNow.AddSeconds(10);
		while (DateTime.UtcNow < end || asking > 0)
		{
			long before = loop.Done;
			Thread.Sleep(200);
			if (loop.IsIdle && asking == 0 && loop.Done == before)
				return;
		}
	}

	// N, N text, show, pause, resume, theme light|dark, quit; returns the view once idle
	public async Task<string> Do(string command)
	{
		var words = command.Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
		string? arg = words.ElementAtOrDefault(1), note = null;
		IWindow w = window;
		switch (words[0].ToLowerInvariant())
		{
			case "quit":
				Dispose();
				return "";
			case "pause":
				if (active)
					await RunOnUI(w.Deactivated);
				active = false;
				break;
			case "resume":
				await RunOnUI(w.Resumed);
				if (!active)
					await RunOnUI(w.Activated);
				active = true;
				break;
			case "theme":
				await RunOnUI(() => Application.Current!.UserAppTheme = "dark".Equals(arg, StringComparison.OrdinalIgnoreCase) ? AppTheme.Dark : AppTheme.Light);
				break;
			case "" or "show":
				break;
			default:
				note = int.TryParse(words[0], out int n) ? await RunOnUI(() => view.Act(n, arg)) : "unknown command: " + command;
				break;
		}
		await Task.Run(WaitIdle);
		return (note == null ? "" : note + Environment.NewLine) + Show();
	}

	// quit: the window's Destroying, then the UI thread stops
	public void Dispose()
	{
		if (disposed)
			return;
		disposed = true;
		RunOnUI(() => ((IWindow)window).Destroying()).Wait();
		WaitIdle();
		loop.Stop();
	}
}
