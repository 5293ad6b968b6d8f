/*
 * Starts the desktop app with dark Fluent styling or, when launched with a helper flag, runs a
 * one-shot task and exits with its code. Main checks the driver-setup and update-finish flags
 * first, then takes a named mutex. It stores the mutex result in App.AlreadyRunning and the
 * arguments in App.Arguments before Avalonia starts, because OnFrameworkInitializationCompleted
 * reads both to choose between a small notice window and the main window. Platform.Attach fills an
 * ActivationStore's delegates with OS actions tied to one window, including the elevated driver
 * setup, which re-launches this executable and reads its verdict back from a temporary file.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using MagicLumix.App.UI;
using MagicLumix.Core;
using MagicLumix.Core.Stores;
using MagicLumix.Core.Windows;

namespace MagicLumix.App;

internal sealed class App : Application
{
    /// <summary>
    /// Main sets this from the mutex before the framework starts; true means another copy already
    /// held the mutex.
    /// </summary>
    public static bool AlreadyRunning;

    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
        // These three styles change only the opacity of buttons carrying the "flat" class: 0.7
        // while pressed, 0.35 when disabled and 0.9 under the pointer.
        Styles.Add(new Style(x => x.OfType<Button>().Class("flat").Class(":pressed"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.7) },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("flat").Class(":disabled"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.35) },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("flat").Class(":pointerover"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.9) },
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // A main window is set only under the classic desktop lifetime; under any other lifetime
        // nothing is created here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // A second copy gets only a fixed 420 by 140 notice window and never constructs
            // MainWindow.
            desktop.MainWindow = AlreadyRunning
                ? new Window
                {
                    Title = "TORBETO Magic Lumix",
                    Width = 420,
                    Height = 140,
                    Background = Palette.Background,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = new TextBlock
                    {
                        Text = "Magic Lumix is already open.",
                        Margin = new(28),
                        FontSize = 15,
                        Foreground = Palette.Foreground,
                    },
                }
                : new UI.MainWindow(Arguments);
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Main fills this before the framework starts, so the main window receives the real command
    /// line.
    /// </summary>
    public static string[] Arguments = [];
}

internal static class Platform
{
    /// <summary>
    /// Each closure captures the window, so clipboard and folder-picker calls go through it.
    /// </summary>
    public static void Attach(ActivationStore store, Window window)
    {
        store.OpenFolder = folder => Start(OperatingSystem.IsWindows() ? "explorer.exe" : "open", folder);
        // Explorer takes "/select," and the path as one argument, while open takes -R and the path
        // separately; for example C:\a\b.jpg becomes the single argument /select,C:\a\b.jpg.
        store.RevealFile = path =>
        {
            if (OperatingSystem.IsWindows())
                Start("explorer.exe", "/select," + path);
            else
                Start("open", "-R", path);
        };
        // When the window has no clipboard, the null-conditional skips the copy and returns null.
        store.CopyText = text => window.Clipboard?.SetTextAsync(text);
        store.PickCardFolder = async title =>
        {
            var folders = await window.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions { Title = "Copy features to card: select your SD card", AllowMultiple = false });
            // A cancelled picker gives an empty list and so null; a folder with no local path also
            // gives null.
            return folders.Count == 1 ? folders[0].TryGetLocalPath() : null;
        };
        store.RunDriverSetup = RunDriverSetup;
    }

    /// <summary>
    /// Each argument goes through ArgumentList, so a path with spaces stays one argument without
    /// hand quoting; any launch failure is swallowed and the action simply does nothing.
    /// </summary>
    private static void Start(string program, params string[] arguments)
    {
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo(program) { UseShellExecute = false };
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            System.Diagnostics.Process.Start(info);
        }
        catch { }
    }

    /// <summary>
    /// Returns null on success or a message for the user. The "runas" verb needs UseShellExecute
    /// set to true. The child gets the flag, the device instance and a unique result path, and the
    /// verdict is read back from that file.
    /// </summary>
    private static async Task<string?> RunDriverSetup(string instance)
    {
        if (!OperatingSystem.IsWindows()) return "USB driver setup is for Windows";
        // The "N" format gives 32 hex digits with no hyphens, so separate runs never share a
        // result file.
        var result = Path.Combine(Path.GetTempPath(), $"MagicLumix-usb-{Guid.NewGuid():N}.txt");
        var info = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = true,
            Verb = "runas",
        };
        info.ArgumentList.Add(WinUsbSetup.Argument);
        info.ArgumentList.Add(instance);
        info.ArgumentList.Add(result);
        try
        {
            // When Start returns null, the exception is not caught here, but the finally block
            // still deletes the result file.
            using var process = System.Diagnostics.Process.Start(info)
                ?? throw new InvalidOperationException();
            await process.WaitForExitAsync();
            var verdict = File.Exists(result) ? File.ReadAllText(result) : null;
            // A file holding exactly "ok" gives null, and any other text is returned as it stands;
            // for example, a missing file and exit code 5 give "USB driver setup did not finish
            // (code 5)".
            return verdict == "ok" ? null : verdict ?? $"USB driver setup did not finish (code {process.ExitCode})";
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            // Only native error 1223 from the elevated start becomes this retry message; other
            // exceptions propagate to the caller.
            return "Administrator permission was not given, so the USB driver was not set up. Choose Set up USB driver again to retry.";
        }
        finally { try { File.Delete(result); } catch { } }
    }
}
internal static class Program
{
    /// <summary>
    /// Writes only when MAGICLUMIX_TRACE names a file; each call appends one line such as
    /// "14:03:07.215 main returned 0", and a failed write is ignored so tracing can't stop the app.
    /// </summary>
    public static void Trace(string text)
    {
        var target = Environment.GetEnvironmentVariable("MAGICLUMIX_TRACE");
        if (target is { Length: > 0 })
        {
            try { File.AppendAllText(target, DateTime.Now.ToString("HH:mm:ss.fff") + " " + text + Environment.NewLine); }
            catch { }
        }
    }

    /// <summary>
    /// Runs the main thread as a single-threaded COM apartment, which Windows clipboard and dialog
    /// features rely on.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Driver setup re-runs the executable with this flag under the UAC
        // prompt; it must not start a second copy of the app or ask twice.
        if (args.Length > 0 && args[0] == WinUsbSetup.Argument)
            return args.Length == 3 && OperatingSystem.IsWindows()
                ? WinUsbSetup.RunElevated(args[1], args[2]) : 2;
        // The applier also runs as the app, before the single-instance check.
        if (args.Length > 0 && args[0] == WindowsUpdater.FinishArgument)
            return WindowsUpdater.Finish(args);
        // The mutex is created owned, and first is false when the name already exists in this
        // session's Local namespace; the using declaration holds the mutex until Main returns
        // after the UI loop ends.
        using var mutex = new Mutex(true, @"Local\TORBETO.MagicLumix", out var first);
        App.AlreadyRunning = !first;
        App.Arguments = args;
        var code = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .StartWithClassicDesktopLifetime(args);
        // Logged only after the desktop lifetime has returned.
        Trace("main returned " + code);
        return code;
    }
}
