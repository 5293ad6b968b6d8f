/*
 * The app's window, its pages and its sheets built through the real stores on the headless
 * platform, and Program's command-line helpers and second-copy window (issue 7).
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using MagicLumix.App;
using MagicLumix.App.UI;
using MagicLumix.Core;
using MagicLumix.Core.Stores;
using Xunit;

namespace MagicLumix.Tests;

public class AppTests
{
	/// <summary>
	/// Every text a tree shows: text blocks (or their runs) and the launcher headings' names.
	/// </summary>
	static List<string> Texts(Control root) => root.GetLogicalDescendants().Prepend(root).Select(c => c switch
	{
		LauncherText heading => AutomationProperties.GetName(heading),
		TextBlock { Text: { } text } => text,
		TextBlock block => string.Concat(block.Inlines?.OfType<Run>().Select(r => r.Text) ?? []),
		_ => null,
	}).OfType<string>().ToList();

	static Button Find(Control root, string title) =>
		root.GetLogicalDescendants().OfType<Button>().First(b => b.Content is TextBlock { Text: { } text } && text == title);

	static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

	/// <summary>
	/// The real activation store on preferences kept in memory, with no camera session.
	/// </summary>
	static ActivationStore Store() => new(null, new Preferences(), false);

	static Pages Pages(ActivationStore store, Action? showSession = null) =>
		new(store, new WelcomeStore(), new UpdateStore(), new AppHelpStore(), showSession ?? (() => { }));

	[AvaloniaTheory]
	[InlineData(WorkspaceSection.Welcome, "WELCOME")]
	[InlineData(WorkspaceSection.ActivatePro, "ACTIVATE PRO")]
	[InlineData(WorkspaceSection.Card, "COPY FEATURES TO CARD")]
	[InlineData(WorkspaceSection.Activate, "INSTALLING MAGIC LUMIX")]
	[InlineData(WorkspaceSection.Tester, "CAMERA TESTER")]
	[InlineData(WorkspaceSection.Help, "How It Works")]
	[InlineData(WorkspaceSection.Updates, "Updates")]
	public void EachSectionBuildsItsPage(WorkspaceSection section, string heading)
	{
		var window = new Window { Content = Pages(Store()).Build(section) };
		window.Show();
		Assert.Contains(heading, Texts(window));
		window.Close();
	}

	[AvaloniaFact]
	public void MainWindowOpensTheNamedSectionAndFollowsTheList()
	{
		var window = new MainWindow(["Camera Tester"]);
		window.Show();
		Assert.Equal("TORBETO Magic Lumix", window.Title);
		Assert.Contains("CAMERA TESTER", Texts(window));
		window.GetLogicalDescendants().OfType<ListBox>().Single().SelectedItem = WorkspaceSection.Help;
		Dispatcher.UIThread.RunJobs();
		Assert.Contains("How It Works", Texts(window));
		Assert.DoesNotContain("CAMERA TESTER", Texts(window));
		window.Close();
	}

	[AvaloniaFact]
	public void RebuildKeepsTheScrolledPageWhereItWas()
	{
		var window = new MainWindow(["Help"]);
		window.Show();
		var page = window.GetLogicalDescendants().OfType<ScrollViewer>().First();
		page.Offset = new Vector(0, 100);
		window.Store.Status = "polled";
		Dispatcher.UIThread.RunJobs();
		Assert.Equal(100, page.Offset.Y);
		window.Store.Section = WorkspaceSection.Tester;
		Dispatcher.UIThread.RunJobs();
		Assert.Equal(0, page.Offset.Y);
		window.Close();
	}

	[AvaloniaFact]
	public void DisclaimerIsAcceptedOnlyWhileTicked()
	{
		var store = Store();
		var sheets = new Sheets(store);
		Control sheet = null!;
		void Redraw() => sheet = sheets.Disclaimer(Redraw);
		Redraw();
		sheet.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = false;
		Assert.False(Find(sheet, "OK").IsEnabled);
		sheet.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
		Click(Find(sheet, "OK"));
		Assert.True(store.LegalDisclaimerAccepted);
	}

	[AvaloniaFact]
	public void WizardWaitsForACameraSessionAndCloses()
	{
		var store = Store();
		store.AcceptLegalDisclaimer();
		store.WizardPresented = true;
		var wizard = new Sheets(store).Wizard();
		Assert.Contains("Ready for camera", Texts(wizard));
		Assert.False(Find(wizard, "Start install").IsEnabled);
		Click(Find(wizard, "Close"));
		Assert.False(store.WizardPresented);
	}

	[AvaloniaFact]
	public void SessionReportOpensFromHelpAndCloses()
	{
		var store = Store();
		var shown = false;
		Click(Find(Pages(store, () => shown = true).Build(WorkspaceSection.Help), "Show session"));
		Assert.True(shown);
		var closed = false;
		var session = new Sheets(store).Session(() => closed = true);
		Assert.Contains("No camera operations yet.", Texts(session));
		Assert.False(Find(session, "Copy log").IsEnabled);
		Click(Find(session, "Close"));
		Assert.True(closed);
	}

	[AvaloniaFact]
	public void SecondCopyShowsOnlyTheAlreadyOpenNotice()
	{
		var lifetime = new ClassicDesktopStyleApplicationLifetime();
		App.App.AlreadyRunning = true;
		try { new App.App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted(); }
		finally { App.App.AlreadyRunning = false; }
		Assert.IsNotType<MainWindow>(lifetime.MainWindow);
		Assert.Equal("Magic Lumix is already open.", ((TextBlock)lifetime.MainWindow!.Content!).Text);
	}

	/// <summary>
	/// Starts the built app as a user would, with the helper flags, and returns its exit code.
	/// </summary>
	static int RunApp(params string[] arguments)
	{
		var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
		info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MagicLumix.App.dll"));
		foreach (var argument in arguments) info.ArgumentList.Add(argument);
		using var process = Process.Start(info)!;
		Assert.True(process.WaitForExit(60_000));
		return process.ExitCode;
	}

	[Fact]
	public void HelperFlagsRunAndExitBeforeAnyWindow()
	{
		var result = Path.Combine(Path.GetTempPath(), $"MagicLumix-usb-{Guid.NewGuid():N}.txt");
		// Off Windows the driver setup is refused with 2; on Windows a device id that is not the
		// S9's is refused by the setup itself, which writes why into the result file.
		Assert.Equal(OperatingSystem.IsWindows() ? 1 : 2, RunApp("--setup-usb-driver", @"USB\VID_0000&PID_0000\X", result));
		Assert.Equal(OperatingSystem.IsWindows(), File.Exists(result));
		File.Delete(result);
		Assert.Equal(2, RunApp("--setup-usb-driver"));
		// The update applier refuses a call without the old process id, current path and log.
		Assert.Equal(2, RunApp("--finish-update", "not-a-process-id"));
	}
}
