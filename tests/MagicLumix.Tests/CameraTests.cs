/*
 * The camera jobs on the simulated S9 (stubs/SimulatedS9), through ActivationStore and
 * CameraService as the app joins them: a Super safe install to Active, then the Camera Tester's
 * checks; a Standard install that reads as installed, then a firmware read, a dry run and an
 * uninstall back to stock with its session report; and a camera changed at a loader site.
 */
using MagicLumix.Core;
using MagicLumix.Core.Stores;
using SimulatedS9;
using Xunit;

namespace MagicLumix.Tests;

public class CameraTests : IDisposable
{
	readonly string root = Directory.CreateTempSubdirectory("s9-").FullName;
	readonly Camera camera;
	readonly CameraService service = new();
	readonly ActivationStore store;

	public CameraTests()
	{
		var card = Path.Combine(root, "card"); Directory.CreateDirectory(card);
		var files = new CardBundle().Files;
		CardPreparation.Copy(files, card, Path.Combine(root, "backup"), files.Select(f => f.Name).ToArray(), true);
		camera = new Camera(card);
		camera.Attach(service, root);
		store = new ActivationStore(service, new Preferences());
		store.AcceptLegalDisclaimer();
	}

	public void Dispose() => Directory.Delete(root, true);

	CameraDevice Device => camera.Scan()[0];

	[Fact]
	public async Task SuperSafeInstallRunsToActiveAndTesterListsItsChecks()
	{
		store.ChooseMode(InstallationMode.SuperSafe);
		await store.StartInstall();
		Assert.Equal(ActivationPhase.Reconnect, store.Phase);
		await store.Refresh();
		Assert.Equal(ActivationPhase.Active, store.Phase);

		await store.Refresh();
		await store.TestServiceMode();
		Assert.Equal(TesterPhase.Read, store.TesterPhase);
		await store.StartConsoleTest();
		await store.Refresh();
		Assert.Equal(TesterPhase.AskScreen, store.TesterPhase);
		store.AnswerScreen(true);
		Assert.All(store.TesterChecks, c => Assert.True(c.Passed, c.Label));
		Assert.Contains(store.TesterChecks, c => c.Label == "Magic Lumix start-up loader" && c.Detail.StartsWith("active"));
		Assert.Equal(13, store.TesterChecks.Count);
	}

	[Fact]
	public async Task StandardInstallReadsInstalledThenDryRunAndUninstallRestoreStock()
	{
		await service.Inspect(Device, _ => { });
		await service.EnableConsole(Device, InstallationMode.Standard, true, _ => { });
		await service.Activate(Device, InstallationMode.Standard, _ => { });
		await service.VerifyStandardInstallation(Device, _ => { });

		store.OpenUninstall();
		await store.StartFirmwareRead();
		Assert.Equal(PersistentState.Complete, store.FoundState);
		async Task Confirm(bool dryRun)
		{
			store.UninstallBatteryConfirmed = store.UninstallCardOutConfirmed = store.UninstallSleepOffConfirmed = true;
			await store.ConfirmUninstall(dryRun);
			Assert.Equal(ActivationPhase.Reconnect, store.Phase);
			await store.Refresh();
		}
		await Confirm(true);
		Assert.True(store.DryRunPassed);
		await store.ContinueAfterDryRun();
		await Confirm(false);
		Assert.Equal(ActivationPhase.VerifyReconnect, store.Phase);
		await store.Refresh();
		Assert.Equal(ActivationPhase.Removed, store.Phase);
		Assert.Null(store.Error);
		Assert.Equal(PersistentState.Original, await service.ReadFirmwareState(Device, _ => { }));

		string copied = null;
		store.CopyText = text => copied = text;
		store.CopySession();
		Assert.Contains("Pro mode uninstalled", copied);
		var log = File.ReadAllText(Path.Combine(store.SessionURL, "session.log"));
		Assert.Contains("Firmware steps verified", log);
	}

	[Fact]
	public async Task CameraChangedAtLoaderSiteStopsInspect()
	{
		camera.Flash(0x02cc0104, new FirmwareAddresses().Branch);
		store.ChooseMode(InstallationMode.SuperSafe);
		await store.StartInstall();
		Assert.Equal(CameraService.ExistingModification, store.Error);
		Assert.Equal(camera.Serial, store.ModifiedCameraSerial);
		Assert.Equal(ActivationPhase.Connect, store.Phase);
	}
}
