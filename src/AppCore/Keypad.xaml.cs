using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;

namespace G70xToolMP.AppCore;

/// <summary>A popup of number keys: Open gives the number entered, or -1 when cancelled.</summary>
public partial class Keypad : Popup
{
	// The key is a ushort, so at most four digits are taken.
	private const int maxDigits = 4;
	private readonly Page owner;

	public Keypad(Page owner_)
	{
		InitializeComponent();
		owner = owner_;
	}

	public async Task<int> Open()
	{
		var result = await owner.ShowPopupAsync(this, new PopupOptions { CanBeDismissedByTappingOutsideOfPopup = false });
		return result is int number ? number : -1;
	}

	private void digitClicked(object? sender, EventArgs e)
	{
		if (sender is Button b && display.Text.Length < maxDigits)
			display.Text += b.Text;
	}

	private void deleteClicked(object? sender, EventArgs e)
	{
		if (display.Text.Length > 0)
			display.Text = display.Text[..^1];
	}

	private async void okClicked(object? sender, EventArgs e)
	{
		await owner.ClosePopupAsync(int.TryParse(display.Text, out int number) ? number : -1);
	}

	private async void cancelClicked(object? sender, EventArgs e)
	{
		await owner.ClosePopupAsync(-1);
	}
}
