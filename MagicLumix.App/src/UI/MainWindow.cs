/*
 * The app's main window, dark and titled "TORBETO Magic Lumix". It creates the real stores, joins
 * them to Pages and Sheets and hands the activation store its OS actions through Platform.Attach.
 * The sections are listed on the left by their titles; the chosen one's page fills the right, with
 * the activation bar under the camera install page. Every store change queues one rebuild of the
 * page and of the sheet in front of it: the legal disclaimer until it is accepted, the wizard
 * while the store presents it, or the session report once the Help page asked for it. While the
 * window is open a one-second timer runs the activation store's Refresh pump. A section named on
 * the command line (as WorkspaceSectionText spells it, e.g. "Camera Tester") is shown first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MagicLumix.Core;
using MagicLumix.Core.Stores;

namespace MagicLumix.App.UI;

internal sealed class MainWindow : Window
{
	readonly ActivationStore store = new();
	internal ActivationStore Store => store;
	readonly WelcomeStore welcome = new();
	readonly UpdateStore updates = new();
	readonly AppHelpStore help = new();
	readonly Pages pages;
	readonly Sheets sheets;
	readonly ListBox sections = new() { Background = Brushes.Transparent, ItemsSource = Enum.GetValues<WorkspaceSection>() };
	/// <summary>
	/// One scroller for every page, so a rebuild keeps the reading position.
	/// </summary>
	readonly ScrollViewer page = new();
	readonly Border bar = new() { [DockPanel.DockProperty] = Dock.Bottom };
	readonly Border sheet = new() { Background = Palette.Background, BorderBrush = Palette.Selection, BorderThickness = new(1), Padding = new(32), Width = 760 };
	readonly Border overlay = new() { Background = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)), IsVisible = false };
	readonly DispatcherTimer pump = new() { Interval = TimeSpan.FromSeconds(1) };
	/// <summary>
	/// Set by the Help page's Show session and cleared by the session sheet's Close.
	/// </summary>
	bool sessionShown;
	bool rebuildQueued;
	/// <summary>
	/// True from a pointer press to its release. The pump's polls notify about once a second, and a
	/// button rebuilt between press and release would lose its click, so rebuilds wait for release.
	/// </summary>
	bool pressing;
	/// <summary>
	/// True while Rebuild moves the list's selection to the store's section, so that move is not
	/// taken for the user's choice.
	/// </summary>
	bool syncing;
	/// <summary>
	/// The section whose page the scroller shows; a rebuild of the same section keeps its offset.
	/// </summary>
	WorkspaceSection? shown;

	public MainWindow(string[] arguments)
	{
		Title = "TORBETO Magic Lumix";
		Width = 1180;
		Height = 820;
		MinWidth = 900;
		MinHeight = 600;
		RequestedThemeVariant = ThemeVariant.Dark;
		Background = Palette.Background;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		pages = new Pages(store, welcome, updates, help, () => { sessionShown = true; Rebuild(); });
		sheets = new Sheets(store);
		Platform.Attach(store, this);
		if (arguments.Select(WorkspaceSectionText.Parse).FirstOrDefault(s => s != null) is { } start) store.Section = start;

		foreach (var level in new[] { "Low", "Medium", "High" })
			sections.Resources[$"SystemControlHighlightListAccent{level}Brush"] = Palette.Selection;
		sections.ItemTemplate = new FuncDataTemplate<WorkspaceSection>((section, _) => ControlFactory.Text(section.Title(), 14));
		sections.SelectionChanged += (_, _) =>
		{
			if (!syncing && sections.SelectedItem is WorkspaceSection chosen) store.Section = chosen;
		};
		var side = new DockPanel { Background = Palette.Panel, Width = 250 };
		var brand = new LauncherText("Magic Lumix", 3, Palette.Pink) { Margin = new(20, 28, 20, 24) };
		DockPanel.SetDock(brand, Dock.Top);
		side.Children.Add(brand);
		side.Children.Add(sections);
		var main = new DockPanel();
		main.Children.Add(bar);
		main.Children.Add(page);
		overlay.Child = new ScrollViewer
		{
			Content = sheet,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new(24),
		};
		var root = new Grid { ColumnDefinitions = new("Auto,*") };
		Grid.SetColumn(main, 1);
		Grid.SetColumnSpan(overlay, 2);
		root.Children.Add(side);
		root.Children.Add(main);
		root.Children.Add(overlay);
		Content = root;

		store.Changed += QueueRebuild;
		welcome.Changed += QueueRebuild;
		updates.Changed += QueueRebuild;
		help.Changed += QueueRebuild;
		pump.Tick += (_, _) => _ = store.Refresh();
		AddHandler(PointerPressedEvent, (_, _) => pressing = true, RoutingStrategies.Tunnel, true);
		AddHandler(PointerReleasedEvent, (_, _) =>
		{
			pressing = false;
			if (rebuildQueued) Dispatcher.UIThread.Post(Rebuild);
		}, RoutingStrategies.Bubble, true);
		Opened += (_, _) => pump.Start();
		Closed += (_, _) => pump.Stop();
		Rebuild();
	}

	/// <summary>
	/// Stores notify once per property; the burst of one action becomes a single rebuild.
	/// </summary>
	void QueueRebuild()
	{
		if (rebuildQueued) return;
		rebuildQueued = true;
		Dispatcher.UIThread.Post(() => { if (!pressing) Rebuild(); });
	}

	void Rebuild()
	{
		rebuildQueued = false;
		syncing = true;
		sections.SelectedItem = store.Section;
		syncing = false;
		// The licence key box outlives its page; it gets the focus back if it had it.
		var focused = FocusManager?.GetFocusedElement() as Control;
		var offset = store.Section == shown ? page.Offset : default;
		page.Content = pages.Build(store.Section);
		shown = store.Section;
		bar.Child = store.Section == WorkspaceSection.Activate ? pages.ActivationBar() : null;
		sheet.Child = !store.LegalDisclaimerAccepted ? sheets.Disclaimer(Rebuild)
			: store.WizardPresented ? sheets.Wizard()
			: sessionShown ? sheets.Session(() => { sessionShown = false; Rebuild(); })
			: null;
		overlay.IsVisible = sheet.Child != null;
		// New content sets the scroller back to the top; once the whole window is measured with the
		// new page, bar and sheet, the offset returns.
		page.UpdateLayout();
		page.Offset = offset;
		if (focused != null && focused.GetVisualRoot() == this) focused.Focus();
	}
}
