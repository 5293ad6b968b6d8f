/*
 * Stand-in for the LUMIX S9: starts the real app window (UI.MainWindow with its real stores) on
 * one simulated camera instead of USB, for machines with no camera and no Windows.
 *   xvfb-run -a dotnet run --project stubs/SimulatedS9 [-- --card DIR] [app arguments]
 * The camera starts stock, in service mode, with DIR (default: SimulatedS9/card in the temp
 * folder) as its SD card; a folder chosen in the app's card picker becomes the card in the camera.
 * Step 1 copies to a card on Windows only, so a card with no S9AUTO.BIN gets the free card at start,
 * through the copy that Step 1 runs after its volume check.
 * Each replug the app asks for happens by itself on the next scan.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using MagicLumix.App;
using MagicLumix.App.UI;
using MagicLumix.Core;
using MagicLumix.Core.Stores;

namespace SimulatedS9;

internal static class Program
{
	[STAThread]
	public static int Main(string[] args)
	{
		var at = Array.IndexOf(args, "--card");
		var card = Path.GetFullPath(at >= 0 && at + 1 < args.Length ? args[at + 1] : Path.Combine(Path.GetTempPath(), "SimulatedS9", "card"));
		if (at >= 0) args = [.. args[..at], .. args[Math.Min(at + 2, args.Length)..]];
		Directory.CreateDirectory(card);
		var filled = !File.Exists(Path.Combine(card, "S9AUTO.BIN"));
		if (filled)
		{
			var files = new CardBundle().Files;
			var backup = Path.Combine(CardPreparation.DataRoot, "Card Backups", Guid.NewGuid().ToString().ToUpperInvariant());
			CardPreparation.Copy(files, card, backup, files.Select(f => f.Name).ToArray(), true);
		}
		var camera = new Camera(card);
		App.Arguments = args;
		Console.WriteLine($"Simulated S9 {camera.Serial} in service mode, SD card {card}{(filled ? " (free card copied onto it)" : "")}");
		return AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace().AfterSetup(builder =>
		{
			if (builder.Instance?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return;
			// MainWindow exists once the framework is initialised, before it is shown and pumps.
			desktop.Startup += (_, _) =>
			{
				var store = ((MainWindow)desktop.MainWindow!).Store;
				camera.Attach((CameraService)store.Service!);
				var pick = store.PickCardFolder;
				store.PickCardFolder = async title => await pick!(title) is { } folder ? camera.CardFolder = folder : null;
			};
		}).StartWithClassicDesktopLifetime(args);
	}
}
