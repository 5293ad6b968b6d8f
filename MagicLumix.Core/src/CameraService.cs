/*
 * Drives one camera over USB through fixed sequences of steps, and each public method checks
 * fields set by the step before it before it touches the device. Installing runs Inspect,
 * EnableConsole, a cable reconnect, Activate and, in Standard mode, VerifyStandardInstallation.
 * Removal runs ReadFirmwareState, EnableUninstallConsole, Uninstall and VerifyUninstall, and
 * testing runs ReadFirmwareState, EnableTesterConsole and TestConsole. The serial fields record
 * which camera may take the next step, and firmwareOutcomeUncertain blocks inspection, installing
 * and testing until a firmware read or a verified uninstall clears it. Every public method except
 * Scan waits on one shared gate, so only one of them runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MagicLumix.Core;

public sealed class CameraService : ICameraSession {
	/// <summary>
	/// Public message for a storage check that fails in CheckFirmware; it is thrown on the first
	/// byte range that doesn't match.
	/// </summary>
	public const string ExistingModification = "Stored firmware differs at a loader installation site. Pro mode may already be installed. This app requires stock S9 2.1 firmware for a new installation and will not overwrite an existing modification";
	/// <summary>
	/// Expected storage geometry: six 32-bit words that CheckGeometry compares in order at byte
	/// offsets 0, 4, 8, 12, 16 and 20 of the geometry reply.
	/// </summary>
	static readonly uint[] Geometry = [1916, 2048, 0x20000, 2048, 2112, 0x21000];
	readonly FirmwareProfile profile;
	/// <summary>
	/// Holds one slot, so a second call waits until the running step has released it, and no two
	/// steps share the USB link or the state fields.
	/// </summary>
	readonly SemaphoreSlim gate = new(1, 1);
	/// <summary>
	/// Set only by a successful Inspect, or by EnableUninstallConsole, and read by Activate and
	/// VerifyStandardInstallation as the profile that was checked.
	/// </summary>
	FirmwareProfile selectedProfile;
	/// <summary>
	/// Each serial marks the camera allowed to take one next step; a step that fails or finishes
	/// sets its serial back to null, so the step before it has to run again.
	/// </summary>
	string verifiedSerial, armedSerial, uncertainSerial, uninstallSerial, readSerial, testerSerial;
	InstallationMode? armedMode;
	bool standardBatteryConfirmed, awaitingStorageVerification, firmwareOutcomeUncertain, awaitingUninstallVerification;
	bool uninstallDryRun;
	int? uninstallState, readState;
	SessionLog log;
	/// <summary>
	/// Internal delegates that other code in the assembly can replace; the defaults open the serial
	/// console, scan for cameras, open WinUSB and create the persistent profile.
	/// </summary>
	internal Func<string, InstallationMode, Action<string>, IConsoleIO> OpenConsole;
	internal string SessionRoot;
	internal Func<List<CameraDevice>> Discover = CameraDiscovery.Scan;
	/// <summary>
	/// On anything other than Windows, opening USB throws, so every step that needs USB fails
	/// there.
	/// </summary>
	internal Func<string, IServiceUsb> OpenUsb = serial => OperatingSystem.IsWindows()
		? Windows.WinUsbServiceDevice.Open(serial)
		: throw new CameraError("USB connection failed", false);
	internal Func<PersistentProfile> Persistent = () => new();
	public CameraService() {
		profile = new FirmwareProfile();
		OpenConsole = (port, mode, trace) => SerialConsole.Open(port, profile, mode, trace);
	}
	/// <summary>
	/// Waits for the gate, runs the body on the thread pool and releases the gate in finally, so a
	/// body that throws still frees it for the next call.
	/// </summary>
	async Task<T> Run<T>(Func<T> body) {
		await gate.WaitAsync().ConfigureAwait(false);
		try { return await Task.Run(body).ConfigureAwait(false); }
		finally { gate.Release(); }
	}
	Task Run(Action body) => Run(() => { body(); return true; });
	public Task<string> SessionFolder() => Run(() => log?.Directory);
	/// <summary>
	/// Scanning skips the gate, so it can run while a step is busy.
	/// </summary>
	public Task<List<CameraDevice>> Scan() => Task.Run(Discover);
	/// <summary>
	/// Rescans and requires exactly one camera with the same serial in the expected mode: service
	/// mode when service is true, console mode otherwise. A second camera or a changed mode stops
	/// the step before anything is sent.
	/// </summary>
	void Unique(CameraDevice device, bool service) {
		var now = Discover(); if (now.Count != 1 || now[0].Serial != device.Serial || (service ? !now[0].IsService : !now[0].IsConsole))
			throw new CameraError("Connect the same S9, with no other cameras attached");
	}
	UsbTransport Usb(CameraDevice device) => new(OpenUsb(device.Serial));
	/// <summary>
	/// The first seven bytes of the reply to service command 2 must match a fixed identity text, or
	/// the given message is thrown; the profile then validates the reply to command 115.
	/// </summary>
	void CheckIdentity(UsbTransport usb, string changed) { if (Bytes.Text(Bytes.Prefix(usb.Exchange(ServicePackets.Short(2), 3), 7)) != "DSCD641") throw new CameraError(changed); profile.ValidateServiceInfo(usb.Exchange(ServicePackets.Short(115), 116)); }
	void CheckGeometry(UsbTransport usb) { var g = usb.Read(ServicePackets.Geometry()); for (int i=0;i<Geometry.Length;i++) if (Bytes.U32(g,i*4)!=Geometry[i]) throw new CameraError("Unexpected S9 storage geometry"); }
	FirmwareProfile CheckFirmware(UsbTransport usb) {
		CheckIdentity(usb, "Camera service identity differs");
		CheckGeometry(usb);
		foreach (var check in profile.Definition.StorageChecks) {
			// Widens the check to whole 2048-byte pages; for example, address 6140 with 10 bytes
			// gives first 4096 and end 8192, so pages 4096 and 6144 are read and the compare
			// starts at index 2044.
			byte[] expected = check.Bytes; ulong first = check.Address & ~2047UL, end = (check.Address + (ulong)expected.Length + 2047UL) & ~2047UL;
			// Reads the pages and compares them twice, and both passes must match, so one good
			// read alone doesn't pass the check.
			for (int read=0; read<2; read++) { var values = new List<byte>(); for (ulong page = first; page < end; page += 2048) values.AddRange(usb.Read(ServicePackets.StoragePage(page))); int index = (int)(check.Address - first); if (!Bytes.Same(Bytes.Sub(values.ToArray(), index, expected.Length), expected)) throw new CameraError(ExistingModification); }
		}
		return profile;
	}
	static (byte[] current, byte[] saved, byte[] savedPlus) SelectorBefore(UsbTransport usb, string alreadyChanged) {
		// The live configuration and both saved copies, read with argument 17 and without it, must
		// all have zero at bytes 1664 and 1665; the three arrays are returned as the snapshots
		// that SetSelector compares against.
		var current = usb.Read(ServicePackets.Config(true)); if (current[1664] != 0 || current[1665] != 0) throw new CameraError(alreadyChanged);
		byte[] saved = usb.Read(ServicePackets.Config(false)), savedPlus = usb.Read(ServicePackets.Config(false, 17)); if (saved[1664]!=0||saved[1665]!=0||savedPlus[1664]!=0||savedPlus[1665]!=0) throw new CameraError("A saved USB selector differs from stock");
		return (current, saved, savedPlus);
	}
	static void SetSelector(UsbTransport usb, (byte[] current, byte[] saved, byte[] savedPlus) before) {
		// The selector command must answer with ten zero bytes before anything is read back.
		if (!Bytes.Same(usb.Exchange(ServicePackets.Selector(1), 1), new byte[10])) throw new CameraError("USB selector command returned an error");
		// The live configuration afterwards must equal the snapshot with only byte 1664 set to 1,
		// so a change to any other byte is caught.
		var after = usb.Read(ServicePackets.Config(true)); var expected = (byte[])before.current.Clone(); expected[1664]=1; if (!Bytes.Same(after, expected)) throw new CameraError("USB selector verification failed");
		// Both saved copies must still match their snapshots byte for byte.
		if (!Bytes.Same(usb.Read(ServicePackets.Config(false)), before.saved) || !Bytes.Same(usb.Read(ServicePackets.Config(false,17)), before.savedPlus)) throw new CameraError("Saved configuration comparison failed");
	}
	IConsoleIO Console(CameraDevice device, InstallationMode mode, SessionLog log) {
		if (device.Ports.Count == 0) throw new CameraError("No USB console found");
		// Opens only the first listed port; every line it traces goes to the session log and to
		// the shared console feed.
		return OpenConsole(device.Ports[0], mode, text => { log.Append(text); ConsoleFeed.Shared.Emit(text); });
	}
	static void Close(IConsoleIO console) { if (console is IDisposable d) d.Dispose(); }
	public Task<FirmwareVersion> Inspect(CameraDevice device, Action<string> progress) => Run(() => {
		if (firmwareOutcomeUncertain || awaitingStorageVerification) throw new CameraError("Pro installation requires verification or recovery. Keep the camera powered and open the session report", true);
		// Clears the verified, armed and selected state and starts a new log before any check, so
		// a failed inspection leaves no camera cleared for EnableConsole.
		verifiedSerial = null; armedSerial = null; selectedProfile = null; log = new SessionLog(SessionRoot); log.Append("Read-only S9 firmware inspection started");
		try {
			Unique(device, true);
			using var usb = Usb(device);
			progress("Identifying the firmware and checking the original loader sites");
			var checkedProfile = CheckFirmware(usb);
			// A selector that is already non-zero stops inspection, because SelectorBefore in
			// EnableConsole would reject it later anyway.
			var before = usb.Read(ServicePackets.Config(true)); if (before[1664] != 0 || before[1665] != 0) throw new CameraError("USB selector is already changed. Fully power down before starting a new activation");
			verifiedSerial = device.Serial; selectedProfile = checkedProfile; log.Outcome("compatible", device.Serial, checkedProfile.Version); progress("S9 firmware " + checkedProfile.Version.RawValue + " verified. Ready to enable the USB console");
			return checkedProfile.Version;
		} catch (Exception e) { log.Outcome("inspection-failed", device.Serial, error: e.Message); throw; }
	});
	public Task EnableConsole(CameraDevice device, InstallationMode mode, bool batteryConfirmed, Action<string> progress) => Run(() => {
		if (verifiedSerial != device.Serial || selectedProfile == null)
			throw new CameraError("Check the camera before enabling the console");
		// One check refuses both while an earlier outcome is uncertain and in Standard mode when
		// the battery wasn't confirmed.
		if (firmwareOutcomeUncertain || (mode == InstallationMode.Standard && !batteryConfirmed)) throw new CameraError("Confirm that the battery is at least 50% charged before Pro installation");
		if (log != null) log.InstallationMode = mode;
		// The USB handle is opened before the try and disposed in its finally, so a failed open
		// leaves nothing to dispose.
		Unique(device, true); var usb = Usb(device);
		try {
			// The firmware is checked again because time and reconnects may have passed since
			// Inspect.
			progress("Rechecking the firmware before the RAM selector change"); CheckFirmware(usb);
			// Standard mode verifies the persistent storage first and needs a log, because Save is
			// where the storage backup is kept.
			if (mode == InstallationMode.Standard) { var session = log ?? throw new CameraError("Pro installation requires a session backup"); Persistent().VerifyStorage(false, (page, count) => usb.Read(ServicePackets.PersistentPages(page, count)), session.Save, progress); }
			var before = SelectorBefore(usb, "The console selector is no longer at its original value");
			log?.Append("About to set only RAM word 9340 to 1"); log?.Outcome("selector-change-started", device.Serial, selectedProfile.Version);
			try {
				// armedSerial, armedMode and the battery flag are set only after SetSelector has
				// verified the change, so Activate can't run on a selector that failed.
				SetSelector(usb, before); armedSerial = device.Serial; armedMode = mode; standardBatteryConfirmed = batteryConfirmed; log?.Outcome("waiting-for-usb-reconnect", device.Serial, selectedProfile.Version);
				progress("Keep the camera on. Unplug and reconnect its USB cable");
			} catch (Exception selectorError) {
				// Clears verification, so the user must inspect again after restarting the camera.
				verifiedSerial = null; armedSerial = null; log?.Outcome("selector-state-unconfirmed", device.Serial, selectedProfile.Version, selectorError.Message);
				throw new CameraError(selectorError.Message + "\nDisconnect USB and external power, remove the battery for 30 seconds, then restart. No firmware flash write was sent.");
			}
		} finally { usb?.Dispose(); }
	});
	public Task Activate(CameraDevice device, InstallationMode mode, Action<string> progress) => Run(() => {
		// Activate needs the same camera and the same mode that EnableConsole armed, plus the log
		// and profile from that session, and no open uncertainty.
		if (firmwareOutcomeUncertain || awaitingStorageVerification || armedSerial != device.Serial || armedMode != mode || log is null || selectedProfile is null) throw new CameraError("Choose Start install so this session can verify the stored firmware and installation mode");
		var session = log; var checkedProfile = selectedProfile; Unique(device, false); var console = Console(device, mode, session);
		try {
			console.Command("", 8);
			if (mode == InstallationMode.SuperSafe) {
				// SuperSafe mode ends here and clears the armed and verified serials, so a new
				// install has to start again from Inspect.
				new RAMActivator(console, checkedProfile, message => { session.Append(message); progress(message); }, session.Save, InstallationMode.SuperSafe).Activate(true);
				session.Outcome("ram-loader-active-sd-execution-verified", device.Serial, checkedProfile.Version);
				armedSerial = null; verifiedSerial = null;
			} else {
				using (KeepAwake.Begin()) {
					// The last callback sets FirmwareWriteStatus to "attempted", which is what the
					// catch below tests to decide whether the firmware may have changed.
					var standardInstaller = new PersistentActivator(console, checkedProfile, Persistent(), message => { session.Append(message); progress(message); }, session.Save, () => session.FirmwareWriteStatus = "attempted");
					standardInstaller.Install(standardBatteryConfirmed);
					// armedSerial is kept on purpose, because VerifyStandardInstallation requires
					// it to match the camera.
					session.FirmwareWriteStatus = "native-verified"; awaitingStorageVerification = true;
					session.Outcome("awaiting-standard-storage-verification", device.Serial, checkedProfile.Version);
				}
			}
		} catch (Exception error) {
			// Any write status other than "not-started" marks the outcome uncertain for this
			// camera and blocks further installs until it is read or repaired.
			firmwareOutcomeUncertain = session.FirmwareWriteStatus != "not-started";
			if (firmwareOutcomeUncertain) uncertainSerial = device.Serial;
			session.Outcome("activation-stopped", device.Serial, checkedProfile.Version, error.Message);
			armedSerial = null; verifiedSerial = null; throw;
		} finally { Close(console); }
	});
	public Task VerifyStandardInstallation(CameraDevice device, Action<string> progress) => Run(() => {
		if (!awaitingStorageVerification || armedMode != InstallationMode.Standard || armedSerial != device.Serial || log is null || selectedProfile is null)
			throw new CameraError("No Pro installation is awaiting verification");
		try {
			Unique(device, true);
			using var usb = Usb(device); CheckIdentity(usb, "Camera identity changed");
			Persistent().VerifyStorage(true, (page,count)=>usb.Read(ServicePackets.PersistentPages(page,count)), log.Save, progress);
			// Expects standard-install-journal.json in the session folder; if that file is missing
			// or unreadable the catch runs and marks the outcome uncertain.
			var data = Json.Decode<PersistentUninstaller.JournalData>(System.IO.File.ReadAllBytes(System.IO.Path.Combine(log.Directory,"standard-install-journal.json")));
			data.State = "storage-verified"; data.StorageVerifiedOverUSB = true; log.Save("standard-install-journal.json", Json.Sorted(data)); log.FirmwareWriteStatus = "storage-verified"; log.Outcome("standard-loader-installed-storage-verified", device.Serial, selectedProfile.Version);
			// Every failure during verification, identity checks included, marks the outcome
			// uncertain and adds recovery advice.
			awaitingStorageVerification = false; armedSerial = null; verifiedSerial = null;
		} catch (Exception e) { firmwareOutcomeUncertain = true; uncertainSerial = device.Serial; log.Outcome("standard-storage-verification-failed", device.Serial, selectedProfile.Version, e.Message); throw new CameraError(e.Message + "\nKeep the camera powered. Do not retry installation or pull the battery. Open the session report for recovery.", true); }
	});
	public Task DeferVerification() => Run(() => {
		if (log != null && (awaitingStorageVerification || awaitingUninstallVerification))
		{
			log.Append("Factory-USB read-back deferred by the user; the camera verified the firmware blocks itself");
			// The uninstall outcome name is chosen when both flags are set; the serial falls back
			// from uninstallSerial to armedSerial to an empty string.
			log.Outcome(awaitingUninstallVerification ? "uninstall-storage-verification-deferred" : "standard-storage-verification-deferred", uninstallSerial ?? armedSerial ?? "");
		}
		// Clears every pending step, but not firmwareOutcomeUncertain or uncertainSerial.
		awaitingStorageVerification = false; awaitingUninstallVerification = false; armedSerial = null; verifiedSerial = null; uninstallSerial = null; uninstallState = null; readSerial = null; readState = null;
	});
	/// <summary>
	/// Reads only, with no selector or storage write; it returns the state number that
	/// EnableUninstallConsole and EnableTesterConsole then require.
	/// </summary>
	public Task<int> ReadFirmwareState(CameraDevice device, Action<string> progress) => Run(() => {
		if (awaitingUninstallVerification) throw new CameraError("Finish the final read-back of the uninstall first");
		// Always starts a new log, which replaces the session of any earlier step.
		uninstallSerial = null; uninstallState = null; readSerial = null; readState = null; var session = new SessionLog(SessionRoot); log = session; session.InstallationMode = InstallationMode.Standard; session.Operation = "read-firmware";
		session.Append("Read-only firmware reading started: no selector, memory or storage write");
		try {
			Unique(device, true); using var usb = Usb(device);
			progress("Identifying the camera"); CheckIdentity(usb, "Camera service identity differs"); CheckGeometry(usb);
			var identified = Persistent().IdentifyStorage(
				(page, count) => usb.Read(ServicePackets.PersistentPages(page, count)),
				session.Save, progress, "Reading the firmware in the camera", "firmware-read");
			// A null result means the storage matches no state known to the profile, which is
			// treated as uncertain for this camera.
			if (identified is not int state) {
				firmwareOutcomeUncertain = true; uncertainSerial = device.Serial;
				session.Outcome("firmware-read-unknown-state", device.Serial, profile.Version);
				throw new CameraError("The firmware in this camera is neither the original 2.1 firmware nor a Magic Lumix Pro installation this app knows. Nothing was changed. Keep the camera powered and send TORBETO the session report.", true);
			}
			session.Append($"Firmware state over USB: {state} ({PersistentProfile.Describe(state)})"); session.Outcome($"firmware-read-state-{state}", device.Serial, profile.Version);
			// A booted state clears the uncertainty only when no other camera holds it, so reading
			// a different camera can't clear one that is still uncertain.
			if (PersistentState.HasBooted(state) && (uncertainSerial == null || uncertainSerial == device.Serial)) {
				firmwareOutcomeUncertain = false; awaitingStorageVerification = false; uncertainSerial = null;
				armedSerial = null; verifiedSerial = null;
			}
			readSerial = device.Serial; readState = state;
			progress("Found " + PersistentProfile.Describe(state) + ".");
			return state;
		} catch (Exception error) { if ((error as CameraError)?.RequiresRecovery != true) session.Outcome("firmware-read-stopped", device.Serial, error: error.Message); throw; }
	});
	public Task ReleaseConsole(CameraDevice device, Action<string> progress) => Run(() => {
		if (awaitingUninstallVerification || awaitingStorageVerification) throw new CameraError("Finish the final read-back first");
		// Reuses the current log when there is one, so the reset is recorded in the same session.
		var session = log ?? new SessionLog(SessionRoot); log = session; session.Append("Console selector reset requested: version, read_ow 9340, write_ow 9340 0, read_ow 9340");
		Unique(device, false); var console = Console(device, InstallationMode.SuperSafe, session);
		try {
			progress("Waiting for the camera's USB console. This can take a minute."); console.Command("", 110);
			// Uses the base profile rather than selectedProfile, so this works without a prior
			// Inspect.
			var activator = new RAMActivator(console, profile, message => { session.Append(message); progress(message); }, session.Save, InstallationMode.SuperSafe);
			activator.Identify(); activator.RestoreSelector();
		} finally { Close(console); }
		uninstallSerial = null; uninstallState = null;
		session.Outcome("console-selector-reset", device.Serial, profile.Version); progress("The camera returns to factory USB when its cable is reconnected.");
	});
	public Task EnableUninstallConsole(CameraDevice device, bool batteryConfirmed, bool dryRun, Action<string> progress) => Run(() => {
		if (!batteryConfirmed) throw new CameraError("Confirm that the battery is at least 50% charged before uninstalling Pro mode");
		// Needs a read of this camera with a state from 1 to 8; VerifyUninstall treats state 0 as
		// the original firmware, so a stock camera is refused here.
		if (awaitingUninstallVerification || readSerial != device.Serial || readState is not int state || state is < 1 or > PersistentState.Complete || log is null) throw new CameraError("Read the firmware in this camera first");
		uninstallSerial = null; uninstallState = null; uninstallDryRun = dryRun; log.Operation = dryRun ? "uninstall-dry-run" : "uninstall";
		// Computed before the try so the catch can report the unchanged state and advice.
		var advice = PersistentUninstaller.Advice(state); var requiresRecovery = !PersistentUninstaller.HasBooted(state);
		try {
			Unique(device, true); using var usb = Usb(device); CheckIdentity(usb, "Camera identity changed");
			progress("Enabling the USB console");
			var before = SelectorBefore(usb, "The USB console selector is already changed");
			log.Append("About to set only RAM word 9340 to 1"); log.Outcome("uninstall-selector-change-started", device.Serial, profile.Version); SetSelector(usb, before);
		} catch (Exception error) { log.Outcome("uninstall-console-setup-stopped", device.Serial, profile.Version, error.Message); readSerial = null; readState = null; throw new CameraError(error.Message + "\nNo firmware write was sent; the firmware is as it was (" + PersistentProfile.Describe(state) + "). " + advice, requiresRecovery); }
		// uninstallState carries the read state over to Uninstall, which passes it to the
		// uninstaller.
		selectedProfile = profile; uninstallSerial = device.Serial; uninstallState = state; readSerial = null; readState = null; log.Outcome("uninstall-waiting-for-usb-reconnect", device.Serial, profile.Version);
		progress("Keep the camera on. Unplug and reconnect its USB cable");
	});
	public Task Uninstall(CameraDevice device, Action<string> progress) => Run(() => {
		if (awaitingUninstallVerification || uninstallSerial != device.Serial || uninstallState is not int state || log is null) throw new CameraError("Choose Uninstall Pro mode so this session can read the stored firmware first");
		var session = log; IConsoleIO console = null;
		// The inner try separates setup failures, where nothing was written, from failures inside
		// the uninstaller.
		try {
			PersistentUninstaller uninstaller;
			try {
				Unique(device, false);
				console = Console(device, InstallationMode.Standard, session);
				uninstaller = new PersistentUninstaller(console, profile, Persistent(), state, message => { session.Append(message); progress(message); }, session.Save, () => session.FirmwareWriteStatus = "attempted");
				progress("Waiting for the camera's USB console. This can take a minute."); console.Command("", 110);
			} catch (Exception setupError) {
				throw new CameraError($"{setupError.Message}\nNo firmware write was sent; the firmware is as it was ({PersistentProfile.Describe(state)}). {PersistentUninstaller.Advice(state)}", !PersistentUninstaller.HasBooted(state));
			}
			// A dry run passes the same path but clears the uninstall state and sets no
			// verification, so the real uninstall needs EnableUninstallConsole again.
			using (KeepAwake.Begin()) uninstaller.Uninstall(true, uninstallDryRun);
			if (uninstallDryRun) { uninstallSerial = null; uninstallState = null; uninstallDryRun = false; session.Outcome("uninstall-dry-run-passed", device.Serial, profile.Version); return; }
			session.FirmwareWriteStatus = "native-verified"; awaitingUninstallVerification = true; session.Outcome("awaiting-uninstall-storage-verification", device.Serial, profile.Version);
		} catch (Exception error) {
			// Only errors with RequiresRecovery set mark the outcome uncertain; other errors just
			// end the attempt.
			if ((error as CameraError)?.RequiresRecovery == true) { firmwareOutcomeUncertain = true; uncertainSerial = device.Serial; }
			session.Outcome("uninstall-stopped", device.Serial, profile.Version, error.Message);
			uninstallSerial = null; uninstallState = null; throw;
		} finally { if (console != null) Close(console); }
	});
	public Task VerifyUninstall(CameraDevice device, Action<string> progress) => Run(() => {
		if (!awaitingUninstallVerification || uninstallSerial != device.Serial || log is null) throw new CameraError("No Pro mode removal is awaiting verification");
		try {
			Unique(device, true); using var usb = Usb(device); CheckIdentity(usb, "Camera identity changed");
			var identified = Persistent().IdentifyStorage((page,count)=>usb.Read(ServicePackets.PersistentPages(page,count)), log.Save, progress, "Verifying the original firmware", "after-uninstall");
			// Only state 0 counts as removed; a known other state and an unknown state each get
			// their own message.
			if (identified != PersistentState.Original) throw new CameraError(identified is int state ? "The stored firmware reads as " + PersistentProfile.Describe(state) + ", not the original firmware." : "The stored firmware is not in a known state.");
			var data = Json.Decode<PersistentUninstaller.JournalData>(System.IO.File.ReadAllBytes(System.IO.Path.Combine(log.Directory,"uninstall-journal.json")));
			data.State="storage-verified"; data.StorageVerifiedOverUSB=true; log.Save("uninstall-journal.json", Json.Sorted(data)); log.FirmwareWriteStatus="storage-verified"; log.Outcome("pro-mode-uninstalled-storage-verified", device.Serial, profile.Version);
			awaitingUninstallVerification=false; uninstallSerial=null; uninstallState=null;
			// The uncertainty is cleared only when no other camera holds it, as in
			// ReadFirmwareState.
			if (uncertainSerial == null || uncertainSerial == device.Serial) { firmwareOutcomeUncertain=false; awaitingStorageVerification=false; uncertainSerial=null; }
			armedSerial=null; verifiedSerial=null;
		} catch (Exception error) {
			// awaitingUninstallVerification is cleared here so ReadFirmwareState, which refuses
			// while it is set, can be used for recovery.
			firmwareOutcomeUncertain = true; uncertainSerial = device.Serial; awaitingUninstallVerification = false; uninstallSerial = null; uninstallState = null;
			log.Outcome("uninstall-storage-verification-failed", device.Serial, profile.Version, error.Message);
			throw new CameraError(error.Message + "\nKeep the camera powered. Do not switch it off or pull the battery. Unplug USB, wait 2 seconds, reconnect, and choose Read firmware: that only reads. If it finds a state it knows, the uninstall can be chosen again from there. If it stops again, send TORBETO the session report. Or open the session report.", true);
		}
	});
	public Task EnableTesterConsole(CameraDevice device, Action<string> progress) => Run(() => {
		if (awaitingUninstallVerification || awaitingStorageVerification || firmwareOutcomeUncertain) throw new CameraError("Finish the open installation or uninstall first");
		// Testing needs a firmware read of this camera that found a booted state.
		if (readSerial != device.Serial || readState is not int state || !PersistentState.HasBooted(state) || log is null) throw new CameraError("Test service mode on this camera first");
		log.Operation = "camera-test"; testerSerial = null;
		try {
			Unique(device, true); using var usb = Usb(device); CheckIdentity(usb, "Camera identity changed");
			progress("Enabling the USB console");
			var before = SelectorBefore(usb, "The USB console selector is already changed");
			log.Append("About to set only RAM word 9340 to 1 (Camera Tester)"); SetSelector(usb, before);
		} catch (Exception error) { readSerial = null; readState = null; log.Outcome("camera-test-console-setup-stopped", device.Serial, profile.Version, error.Message); throw new CameraError(error.Message + "\nNo firmware write was sent. Switch the camera off to end the test."); }
		testerSerial = device.Serial; readSerial = null; readState = null; log.Outcome("camera-test-waiting-for-usb-reconnect", device.Serial, profile.Version);
		progress("Keep the camera on. Unplug and reconnect its USB cable");
	});
	public Task<List<TesterCheck>> TestConsole(CameraDevice device, bool colourBars, Action<bool> barsShowing, Action<string> progress) => Run(() => {
		if (testerSerial != device.Serial || log is null) throw new CameraError("Start the console test on this camera first");
		// testerSerial is cleared before the console opens, so each enable allows only one test
		// run whether it passes or fails.
		testerSerial = null; IConsoleIO console = null;
		try {
			Unique(device, false); console = Console(device, InstallationMode.SuperSafe, log);
			progress("Waiting for the camera's USB console. This can take a minute."); console.Command("", 110);
			var checks = new ConsoleTester(console, profile, message => { log.Append(message); progress(message); }).Run(colourBars, on => { log.Append(on ? "Colour bars on" : "Colour bars off"); barsShowing(on); });
			// A failed save of the results is ignored, so the checks are still logged as finished
			// and returned.
			try { log.Save("camera-test.json", Json.Sorted(checks)); } catch {}
			log.Outcome("camera-test-finished", device.Serial, profile.Version); return checks;
		} catch (Exception error) { log.Outcome("camera-test-stopped", device.Serial, profile.Version, error.Message); throw new CameraError(error.Message + "\nNo firmware write was sent. Switch the camera off to end the test."); }
		finally { if (console != null) Close(console); }
	});
}
