using G70xToolMP.AppCore;

namespace G70xToolMP;

public partial class App : Application
{
	public App()
	{
		InitializeComponent();
	}

	protected override Window CreateWindow(IActivationState? activationState)
	{
		// MainPage hooks the window's events in its constructor, so AppX.Window is set first.
		var window = new Window();
		AppX.Window = window;
		window.Page = new MainPage();
		return window;
	}
}
