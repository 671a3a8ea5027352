/*
 * Wraps a markup-defined label and checkbox, exposing the label's text and the checkbox directly.
 */
namespace G70xToolMP.AppCore;

public partial class MyCheckbox : ContentView
{

	public string Text { get => label.Text; set => label.Text = value; }
	public CheckBox Checkbox { get => checkbox; set => checkbox = value; }

	public MyCheckbox()
	{
		InitializeComponent();
	}
}
