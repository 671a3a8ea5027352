// Stand-in for the CommunityToolkit.Maui package (not served by the registry here): a popup is a
// ContentView shown inside a modal page; ShowPopupAsync completes when the popup is closed.
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Shapes;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui
{
	public static class AppBuilderExtensions
	{
		/// <summary>The popups and the file saver here need no services of their own.</summary>
		public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
	}
}

namespace CommunityToolkit.Maui.Views
{
	public class Popup : ContentView
	{
		internal TaskCompletionSource<object?>? Result;
	}

	public class PopupOptions
	{
		public Shadow? Shadow { get; set; }
		public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;
		public Shape? Shape { get; set; }
		public Color PageOverlayColor { get; set; } = Colors.Transparent;
	}

	/// <summary>The modal page that carries a popup.</summary>
	public class PopupPage : ContentPage
	{
		public Popup Popup { get; }

		public PopupPage(Popup popup, PopupOptions options)
		{
			Popup = popup;
			BackgroundColor = options.PageOverlayColor;
			Content = popup;
		}
	}
}

namespace CommunityToolkit.Maui.Extensions
{
	public static class PopupExtensions
	{
		public static async Task<object?> ShowPopupAsync(this Page page, Popup popup, PopupOptions? options = null)
		{
			popup.Result = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
			await page.Navigation.PushModalAsync(new PopupPage(popup, options ?? new PopupOptions()), false);
			return await popup.Result.Task;
		}

		public static Task ClosePopupAsync(this Page page) => ClosePopupAsync<object?>(page, null);

		/// <summary>Closes the popup on top of the page's modal stack and hands the result to its ShowPopupAsync.</summary>
		public static async Task ClosePopupAsync<T>(this Page page, T result)
		{
			if (page.Navigation.ModalStack.LastOrDefault() is PopupPage top)
			{
				await page.Navigation.PopModalAsync(false);
				top.Content = null;
				top.Popup.Result?.TrySetResult(result);
			}
		}
	}
}
