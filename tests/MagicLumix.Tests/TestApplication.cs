/*
 * Runs the app's own Avalonia App (dark Fluent theme, flat button styles) on the headless
 * platform for every [AvaloniaFact] and [AvaloniaTheory] in this test assembly.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(MagicLumix.Tests.TestApplication))]

namespace MagicLumix.Tests;

public static class TestApplication
{
	public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<MagicLumix.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
