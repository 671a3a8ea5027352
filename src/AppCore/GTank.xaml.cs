using G70xSystem;

namespace G70xToolMP.AppCore;

/// <summary>One tank: its level, its settings for the user to edit, and the LPG tank's calibration.</summary>
public partial class GTank : ContentView
{
	private int level;
	private bool isSelected;
	private bool isModified;
	private Tank tankData = new Tank();

	public event EventHandler? Clicked;
	public event EventHandler? Modified;

	public Button CalibrationButton => calibrationButton;

	public int Level
	{
		get => level;
		set { level = value; levelLabel.Text = $"{value}%"; }
	}

	public bool IsSelected
	{
		get => isSelected;
		set { isSelected = value; frame.BackgroundColor = value ? Colors.LightSkyBlue : Colors.Transparent; }
	}

	/// <summary>A modified tank has a red border until it is written or reloaded.</summary>
	public bool IsModified
	{
		get => isModified;
		set { isModified = value; frame.Stroke = value ? Brush.Red : Brush.Gray; frame.StrokeThickness = value ? 2 : 1; }
	}

	/// <summary>The tank as the user edits it: setting it keeps a copy, so the unit's own tank stays as it is.</summary>
	public Tank TankData
	{
		get => tankData;
		set
		{
			tankData = new Tank();
			tankData.Import(value);
			nameLabel.Text = tankData.Name;
			enabledCheck.Checkbox.IsChecked = tankData.Enabled;
			calibrationButton.IsVisible = tankData.Type == TankType.LPG;
		}
	}

	public GTank()
	{
		InitializeComponent();
		enabledCheck.Checkbox.CheckedChanged += EnabledCheck_CheckedChanged;
	}

	private void EnabledCheck_CheckedChanged(object? sender, CheckedChangedEventArgs e)
	{
		// Setting TankData moves the check box too; only a change the user makes is an edit.
		if (e.Value != tankData.Enabled)
		{
			tankData.Enabled = e.Value;
			IsModified = true;
			Modified?.Invoke(this, EventArgs.Empty);
		}
	}

	private void tankTapped(object? sender, TappedEventArgs e)
	{
		Clicked?.Invoke(this, EventArgs.Empty);
	}
}
