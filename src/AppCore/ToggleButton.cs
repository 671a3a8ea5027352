namespace G70xToolMP.AppCore;

/// <summary>A button that flips State on each tap and shows TrueText or FalseText to match.</summary>
public class ToggleButton : Button
{
	private string trueText = "";
	private string falseText = "";
	private bool state;

	public string TrueText { get => trueText; set { trueText = value; showState(); } }
	public string FalseText { get => falseText; set { falseText = value; showState(); } }
	public bool State { get => state; set { state = value; showState(); } }

	public ToggleButton()
	{
		Clicked += (s, e) => State = !State;
	}

	private void showState()
	{
		Text = state ? trueText : falseText;
	}
}
