// Platform stand-in (the console host): the text view of a page, and acting on its numbered items.
using System.Runtime.CompilerServices;
using System.Text;
using CommunityToolkit.Maui.Views;

namespace ConsoleHost;

/// <summary>
/// Writes a page as indented text and gives each tappable view, button, entry, check box and slider
/// a number. Act uses that number to click, type into, toggle, set or tap the view. The rows of a
/// CollectionView are built here from its ItemTemplate, not by a platform list.
/// </summary>
sealed class TextView
{
	static readonly MethodInfo sendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;
	readonly ConditionalWeakTable<CollectionView, Dictionary<object, View>> rows = new();
	readonly List<View> items = new();
	readonly StringBuilder text = new();

	public string Render(Page page)
	{
		items.Clear();
		text.Clear().AppendLine($"== {(page is PopupPage p ? "popup " + p.Popup.GetType().Name : page.GetType().Name)} ==");
		Walk(page, "");
		return text.ToString().TrimEnd();
	}

	void Line(string indent, string line) => text.Append(indent).AppendLine(line);

	string Number(View view, string what)
	{
		items.Add(view);
		return $"[{items.Count}] {what}{(view.IsEnabled ? "" : " (disabled)")}";
	}

	void Walk(Element? element, string indent)
	{
		if (element == null || element is VisualElement { IsVisible: false })
			return;
		if (element is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
		{
			Line(indent, Number(v, tap.NumberOfTapsRequired > 1 ? $"tap (x{tap.NumberOfTapsRequired})" : "tap"));
			indent += "  ";
		}
		string? line = element switch
		{
			Label l => l.FormattedText?.ToString() ?? l.Text ?? "",
			Button b => Number(b, $"button \"{b.Text}\""),
			Entry e => Number(e, $"entry \"{e.Text}\""),
			CheckBox c => Number(c, c.IsChecked ? "[x]" : "[ ]"),
			Slider s => Number(s, string.Create(CultureInfo.InvariantCulture, $"slider {s.Value} ({s.Minimum}..{s.Maximum})")),
			Image i => "image " + ((i.Source as FileImageSource)?.File ?? i.Source?.ToString()),
			_ => null,
		};
		if (line is { Length: > 0 })
			Line(indent, line);
		if (line != null)
			return;
		if (element is CollectionView list)
			WalkRows(list, indent);
		else
			foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
				Walk(child, indent);
	}

	// one row per item, made from the ItemTemplate once and kept while the item is listed
	void WalkRows(CollectionView list, string indent)
	{
		rows.TryGetValue(list, out var old);
		var now = new Dictionary<object, View>(ReferenceEqualityComparer.Instance);
		foreach (var item in list.ItemsSource ?? Array.Empty<object>())
		{
			if (list.ItemTemplate == null)
				break;
			if (old == null || !old.TryGetValue(item, out var row))
			{
				row = (View)list.ItemTemplate.SelectDataTemplate(item, list).CreateContent();
				row.BindingContext = item;
				row.Parent = list;
			}
			Walk(now[item] = row, indent);
		}
		rows.AddOrUpdate(list, now);
	}

	public string? Act(int n, string? arg)
	{
		if (n < 1 || n > items.Count)
			return $"no item {n}";
		var view = items[n - 1];
		if (!view.IsEnabled)
			return $"item {n} is disabled";
		switch (view)
		{
			case Button button:
				button.SendClicked();
				break;
			case Entry entry:
				entry.Text = arg ?? "";
				entry.SendCompleted();
				break;
			case CheckBox box:
				box.IsChecked = !box.IsChecked;
				break;
			case Slider slider:
				if (!double.TryParse(arg, CultureInfo.InvariantCulture, out double value))
					return $"item {n} needs a number";
				slider.Value = value;
				break;
			default:
				foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
					sendTapped.Invoke(tap, [view, null]);
				break;
		}
		return null;
	}
}
