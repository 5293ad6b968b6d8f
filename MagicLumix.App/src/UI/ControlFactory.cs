/*
 * The small builders every page and sheet is made of: texts, buttons, checkboxes, links, stacks,
 * the page and panel frames, rules, a spinner, the replug picture, a console view and an info
 * banner, all in the Palette colours. Buttons carry the "flat" class and a flat theme of their own,
 * so the App's flat styles (opacity when pressed, disabled or under the pointer) are their only
 * state feedback. Stacks skip null children, so callers can leave a slot empty with null.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace MagicLumix.App.UI;

internal static class ControlFactory
{
	/// <summary>
	/// Replaces Fluent's button look: one presenter drawing the button's own background, border
	/// and padding, with no colour change on hover or press.
	/// </summary>
	static readonly ControlTheme Flat = new(typeof(Button))
	{
		Setters =
		{
			new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>((button, _) => new ContentPresenter
			{
				Name = "PART_ContentPresenter",
				[!ContentPresenter.ContentProperty] = button[!ContentControl.ContentProperty],
				[!ContentPresenter.BackgroundProperty] = button[!TemplatedControl.BackgroundProperty],
				[!ContentPresenter.BorderBrushProperty] = button[!TemplatedControl.BorderBrushProperty],
				[!ContentPresenter.BorderThicknessProperty] = button[!TemplatedControl.BorderThicknessProperty],
				[!ContentPresenter.CornerRadiusProperty] = button[!TemplatedControl.CornerRadiusProperty],
				[!ContentPresenter.PaddingProperty] = button[!TemplatedControl.PaddingProperty],
				[!ContentPresenter.HorizontalContentAlignmentProperty] = button[!ContentControl.HorizontalContentAlignmentProperty],
				[!ContentPresenter.VerticalContentAlignmentProperty] = button[!ContentControl.VerticalContentAlignmentProperty],
			})),
		},
	};

	/// <summary>
	/// Body text, wrapped. mono uses the Palette's monospace font; selectable lets the user select
	/// and copy the text (SelectableTextBlock is a TextBlock). A null colour is the foreground.
	/// </summary>
	public static TextBlock Text(string text, double size = 14, IBrush? color = null, FontWeight weight = FontWeight.Normal, bool mono = false, bool selectable = false)
	{
		var block = selectable ? new SelectableTextBlock() : new TextBlock();
		block.Text = text;
		block.FontSize = size;
		block.FontWeight = weight;
		block.Foreground = color ?? Palette.Foreground;
		block.TextWrapping = TextWrapping.Wrap;
		if (mono) block.FontFamily = Palette.Mono;
		return block;
	}

	public static TextBlock Semibold(string text, double size = 14) => Text(text, size, null, FontWeight.SemiBold);

	/// <summary>
	/// A flat button around any content; it stretches across its slot unless the caller aligns it.
	/// </summary>
	public static Button Plain(Control content, Action click, IBrush background)
	{
		var button = new Button
		{
			Theme = Flat,
			Content = content,
			Background = background,
			Padding = new(0),
			Cursor = new Cursor(StandardCursorType.Hand),
		};
		button.Classes.Add("flat");
		button.Click += (_, _) => click();
		return button;
	}

	/// <summary>
	/// A text button, left aligned. The default is filled pink, primary fills it purple and
	/// bordered draws only an outline.
	/// </summary>
	public static Button Button(string title, Action action, bool enabled = true, bool primary = false, bool bordered = false)
	{
		var button = Plain(Text(title, 14, Palette.Foreground, FontWeight.SemiBold), action,
			bordered ? Brushes.Transparent : primary ? Palette.Purple : Palette.Pink);
		((TextBlock)button.Content!).TextWrapping = TextWrapping.NoWrap;
		button.Padding = new(18, 10);
		button.CornerRadius = new(4);
		button.BorderBrush = Palette.Dim;
		button.BorderThickness = new(bordered ? 1 : 0);
		button.HorizontalAlignment = HorizontalAlignment.Left;
		button.IsEnabled = enabled;
		return button;
	}

	public static CheckBox Check(string label, bool value, Action<bool> changed, bool enabled = true)
	{
		var check = new CheckBox
		{
			Content = Text(label),
			IsChecked = value,
			IsEnabled = enabled,
		};
		check.IsCheckedChanged += (_, _) => changed(check.IsChecked == true);
		return check;
	}

	/// <summary>
	/// Underlined text that opens url in the browser.
	/// </summary>
	public static Button Link(string label, string url)
	{
		var text = Text(label, 14, Palette.Link);
		text.TextDecorations = TextDecorations.Underline;
		var link = Plain(text, () => Open(url), Brushes.Transparent);
		link.HorizontalAlignment = HorizontalAlignment.Left;
		return link;
	}

	/// <summary>
	/// Hands the address to the system's browser; a failed start does nothing.
	/// </summary>
	public static void Open(string url)
	{
		try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
		catch { }
	}

	public static StackPanel Vertical(double spacing, params Control?[] children)
	{
		var panel = new StackPanel { Spacing = spacing };
		foreach (var child in children)
			if (child != null) panel.Children.Add(child);
		return panel;
	}

	/// <summary>
	/// A row: every child but the last sits at its own width on the left, and the last takes the
	/// rest, so a long text at the end wraps instead of running off the row.
	/// </summary>
	public static DockPanel Horizontal(double spacing, params Control?[] children)
	{
		var row = new DockPanel { HorizontalSpacing = spacing };
		var present = children.OfType<Control>().ToList();
		for (var i = 0; i < present.Count; i++)
		{
			if (i < present.Count - 1) DockPanel.SetDock(present[i], Dock.Left);
			present[i].VerticalAlignment = VerticalAlignment.Center;
			row.Children.Add(present[i]);
		}
		return row;
	}

	/// <summary>
	/// A section page: its blocks stacked with generous margins, at most 1000 wide. The window
	/// scrolls it.
	/// </summary>
	public static Control Page(params Control?[] children)
	{
		var page = Vertical(24, children);
		page.Margin = new(40, 32);
		page.MaxWidth = 1000;
		return page;
	}

	public static Border Panel(Control child, double padding) => new() { Background = Palette.Panel, Padding = new(padding), Child = child };

	public static Border Rule(double thickness = 1) => new() { Height = thickness, Background = Palette.Selection };

	/// <summary>
	/// A three-quarter ring that turns once a second while it is on screen.
	/// </summary>
	public static Control Spinner()
	{
		var ring = new Arc
		{
			Width = 18,
			Height = 18,
			StartAngle = 0,
			SweepAngle = 270,
			StrokeThickness = 2.5,
			Stroke = Palette.Pink,
			RenderTransform = new RotateTransform(),
			HorizontalAlignment = HorizontalAlignment.Left,
		};
		ring.Styles.Add(new Style(x => x.OfType<Arc>())
		{
			Animations =
			{
				new Animation
				{
					Duration = TimeSpan.FromSeconds(1),
					IterationCount = IterationCount.Infinite,
					Children =
					{
						new KeyFrame { Cue = new Cue(0), Setters = { new Setter(RotateTransform.AngleProperty, 0d) } },
						new KeyFrame { Cue = new Cue(1), Setters = { new Setter(RotateTransform.AngleProperty, 360d) } },
					},
				},
			},
		});
		return ring;
	}

	/// <summary>
	/// The replug picture: the three things to do with the USB cable, in order.
	/// </summary>
	public static Control Replug()
	{
		var steps = Horizontal(28,
			new LauncherText("1. Unplug USB", 2, Palette.Pink),
			new LauncherText("2. Wait 2 seconds", 2, Palette.Dim),
			new LauncherText("3. Reconnect", 2, Palette.Pink));
		var panel = Panel(steps, 16);
		panel.HorizontalAlignment = HorizontalAlignment.Left;
		return panel;
	}

	/// <summary>
	/// True when an error message tells the user to unplug the cable, so the picture can go with it.
	/// </summary>
	public static bool AsksForReplug(string error) => error.Contains("unplug", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// The camera console's transcript in green monospace, scrolled to its newest line.
	/// </summary>
	public static Control Terminal(IEnumerable<string> lines)
	{
		var view = new ScrollViewer
		{
			MaxHeight = 240,
			Content = Text(string.Join("\n", lines), 12, Palette.GreenDim, FontWeight.Normal, true, true),
		};
		view.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(view.ScrollToEnd, DispatcherPriority.Background);
		return new Border { Background = Brushes.Black, Padding = new(14), Child = view };
	}

	/// <summary>
	/// A blue notice across the page, with an optional second paragraph in semibold.
	/// </summary>
	public static Control InfoBanner(string text, string? note = null) => new Border
	{
		Background = Palette.InfoBlue,
		Padding = new(20, 16),
		Child = Vertical(10, Text(text, 14), note == null ? null : Text(note, 14, null, FontWeight.SemiBold)),
	};
}
