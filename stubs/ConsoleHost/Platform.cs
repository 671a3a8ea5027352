// Platform stand-in (the console host): the services MAUI's portable build leaves unimplemented, and plain handlers.
using HarmonyLib;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Handlers;

namespace ConsoleHost;

static class Platform
{
	static bool patched;

	public static void Install(Assembly app, Host host)
	{
		Set(typeof(AppInfo), "SetCurrent", new AppInfoStandIn(app));
		Set(typeof(FilePicker), "SetDefault", new FilePickerStandIn(host));
		if (Environment.GetEnvironmentVariable("CONSOLEHOST_IDIOM") is { Length: > 0 } idiom)
			Set(typeof(DeviceInfo), "SetCurrent", new DeviceInfoStandIn(DeviceInfo.Current, DeviceIdiom.Create(idiom)));
		if (Environment.GetEnvironmentVariable("CONSOLEHOST_DISPLAY") is { Length: > 0 } display)
		{
			// WxH@density; portrait when W < H
			var d = display.Split('x', '@').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
			var info = new DisplayInfo(d[0], d[1], d.Length > 2 ? d[2] : 1,
				d[0] < d[1] ? DisplayOrientation.Portrait : DisplayOrientation.Landscape, DisplayRotation.Rotation0);
			Set(typeof(DeviceDisplay), "SetCurrent", new DisplayStandIn(info));
		}
		if (patched)
			return;
		patched = true;
		var harmony = new Harmony("ConsoleHost");
		var granted = new HarmonyMethod(typeof(Platform), nameof(Granted));
		harmony.Patch(typeof(Permissions.BasePlatformPermission).GetMethod("CheckStatusAsync"), granted);
		harmony.Patch(typeof(Permissions.BasePlatformPermission).GetMethod("RequestAsync"), granted);
		harmony.Patch(typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic),
			new HarmonyMethod(typeof(Platform), nameof(OpenRead)));
	}

	static void Set(Type type, string method, object value) =>
		type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [value]);

	static bool Granted(ref Task<PermissionStatus> __result)
	{
		__result = Task.FromResult(PermissionStatus.Granted);
		return false;
	}

	static bool OpenRead(FileBase __instance, ref Task<Stream> __result)
	{
		__result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
		return false;
	}
}

sealed class AppInfoStandIn(Assembly app) : IAppInfo
{
	public string PackageName => app.GetName().Name!;
	public string Name => PackageName;
	public string VersionString => Version.ToString();
	public Version Version => app.GetName().Version!;
	public string BuildString => app.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? VersionString;
	public AppTheme RequestedTheme => "dark".Equals(Environment.GetEnvironmentVariable("CONSOLEHOST_THEME"),
		StringComparison.OrdinalIgnoreCase) ? AppTheme.Dark : AppTheme.Light;
	public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
	public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
	public void ShowSettingsUI() { }
}

sealed class DeviceInfoStandIn(IDeviceInfo inner, DeviceIdiom idiom) : IDeviceInfo
{
	public string Model => inner.Model;
	public string Manufacturer => inner.Manufacturer;
	public string Name => inner.Name;
	public string VersionString => inner.VersionString;
	public Version Version => inner.Version;
	public DevicePlatform Platform => inner.Platform;
	public DeviceIdiom Idiom => idiom;
	public DeviceType DeviceType => inner.DeviceType;
}

sealed class DisplayStandIn(DisplayInfo info) : IDeviceDisplay
{
	public bool KeepScreenOn { get; set; }
	public DisplayInfo MainDisplayInfo => info;
	/// <summary>
	/// This event is never raised, unlike MAUI's display, which raises it when the display changes.
	/// </summary>
	public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

sealed class FilePickerStandIn(Host host) : IFilePicker
{
	public async Task<FileResult?> PickAsync(PickOptions? options = null) =>
		(await host.AskAsync(options?.PickerTitle))?.Trim() is { Length: > 0 } path ? new FileResult(Path.GetFullPath(path)) : null;

	public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) =>
		await PickAsync(options) is { } file ? [file] : [];
}

sealed class HostServices(IServiceProvider inner, Func<Page, AlertArguments, Task<bool>> alert) : IKeyedServiceProvider
{
	public object? GetService(Type type) => inner.GetService(type);

	public object? GetKeyedService(Type type, object? key) => key is "Microsoft.Maui.Controls.DisplayAlert" && type == alert.GetType()
		? alert : (inner as IKeyedServiceProvider)?.GetKeyedService(type, key);

	public object GetRequiredKeyedService(Type type, object? key) =>
		GetKeyedService(type, key) ?? throw new InvalidOperationException($"no service {type} keyed {key}");
}

sealed class PageHandler() : ViewHandler<IView, object>(new PropertyMapper<IView>())
{
	protected override object CreatePlatformView() => new();
}

sealed class WindowHandler() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow>())
{
	protected override object CreatePlatformElement() => new();
}
