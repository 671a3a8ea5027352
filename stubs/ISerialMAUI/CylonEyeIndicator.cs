// Stand-in for the ISerialMAUI library's busy indicator: a label that shows while IsRunning is set.
namespace ISerialMAUI.Controls
{
	public class CylonEyeIndicator : ContentView
	{
		public static readonly BindableProperty IsRunningProperty = BindableProperty.Create(
			nameof(IsRunning), typeof(bool), typeof(CylonEyeIndicator), false,
			propertyChanged: (b, o, n) => ((CylonEyeIndicator)b).Content.IsVisible = (bool)n);

		public bool IsRunning
		{
			get => (bool)GetValue(IsRunningProperty);
			set => SetValue(IsRunningProperty, value);
		}

		public CylonEyeIndicator() => Content = new Label { Text = "<<< busy >>>", IsVisible = false };
	}
}
