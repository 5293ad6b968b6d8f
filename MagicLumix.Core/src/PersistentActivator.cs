/*
 * The Standard installation: writes the Magic Lumix loader into the three firmware blocks by
 * running the install steps' blobs in camera RAM, one verified step at a time. It first checks
 * live RAM against the stock firmware and the storage layout, reads the card's start-up files and
 * has the camera's block verifier confirm the original firmware. Each step's 16-word record is
 * checked before the next, the journal is saved before and after each write, and the backed-up
 * RAM is put back on success and on failure.
 */
namespace MagicLumix.Core;

internal sealed class PersistentActivator
{
	/// <summary>RAM copy of the storage geometry the flash driver works with: the six words CameraService checks over USB.</summary>
	const ulong Layout = 0x11f60ba00;
	static readonly uint[] Geometry = [1916, 2048, 0x20000, 2048, 2112, 0x21000];
	readonly FirmwareProfile profile;
	readonly PersistentProfile persistent;
	readonly RAMActivator io;
	readonly Action<string> progress;
	readonly Action<string, byte[]> save;
	readonly Action willWrite;
	byte[]? originalRegion, originalHook;
	bool helperChanged;
	public PersistentUninstaller.JournalData Journal { get; } = new() { Mode = "install" };

	public PersistentActivator(IConsoleIO console, FirmwareProfile profile, PersistentProfile persistent, Action<string> progress, Action<string, byte[]> save, Action willWrite)
	{
		this.profile = profile; this.persistent = persistent; this.progress = progress; this.save = save; this.willWrite = willWrite;
		io = new RAMActivator(console, profile, progress, save, InstallationMode.Standard);
	}
	public static bool LayoutMatches(RAMActivator io)
	{
		byte[] words = io.Read(Layout, Geometry.Length * 4);
		return Enumerable.Range(0, Geometry.Length).All(i => words.U32(i * 4) == Geometry[i]);
	}
	void Checkpoint() => save("standard-install-journal.json", Json.Sorted(Journal));
	uint[] Words() { byte[] block = io.Read(profile.Addresses.State, 64); return Enumerable.Range(0, 16).Select(i => block.U32(i * 4)).ToArray(); }
	/// <summary>Writes blob over a copy of the backed-up region with a cleared record area and reads it back.</summary>
	void Load(byte[] blob)
	{
		var a = profile.Addresses;
		if (originalRegion is null || blob.Length > (int)(a.WrapperAddress - a.LoaderAddress) || blob.Length % 8 != 0) throw new CameraError("Missing persistent helper backup");
		byte[] region = (byte[])originalRegion.Clone(); Bytes.Replace(region, 0, blob); Bytes.Replace(region, (int)(a.State - a.LoaderAddress), new byte[64]);
		helperChanged = true;
		io.Point(a.Return64); io.Write(a.LoaderAddress, region); io.Sync();
		if (!Bytes.Same(io.Read(a.LoaderAddress, region.Length), region)) throw new CameraError("Persistent helper RAM readback failed");
	}
	void RestoreHelper()
	{
		if (!helperChanged || originalRegion is null || originalHook is null) return;
		var a = profile.Addresses;
		io.Identify(); io.Point(a.Return64); io.Write(a.LoaderAddress, originalRegion); io.Sync();
		if (!Bytes.Same(io.Read(a.LoaderAddress, originalRegion.Length), originalRegion) || !Bytes.Same(io.Read(a.Hook & ~7UL, 16), originalHook))
			throw new CameraError("Installer RAM cleanup could not be verified");
		io.Point(a.Entry); io.Call(-10, null);
		helperChanged = false; Journal.HelperRAMRestored = true;
	}
	/// <summary>Has the block verifier report each block, as PersistentUninstaller does, and maps the three hashes to a state.</summary>
	int? Survey()
	{
		Load(persistent.BlockVerifier);
		var fnvs = new uint[PersistentProfile.Blocks.Length];
		for (int index = 0; index < fnvs.Length; index++)
		{
			io.Point(profile.Addresses.LoaderAddress); long result = io.Call(null, index); io.Sync();
			uint[] record = Words();
			if ((result != 0x53394210 && result != -93) || record[0] != 0x53394256 || record[1] != index || record[2] != PersistentProfile.BlockBytes
				|| record[4] != 0 || record[5] != 0x53394245 || ((result == 0x53394210) != (record[3] == persistent.Definition.States[PersistentState.Complete].Blocks[index].Fnv)))
				throw new CameraError($"Firmware block {index + 1} could not be read in the camera");
			fnvs[index] = record[3];
		}
		return persistent.State(fnvs);
	}
	public void Install(bool batteryConfirmed)
	{
		if (!batteryConfirmed) throw new CameraError("Pro installation requires confirmation that the battery is at least 50% charged");
		var a = profile.Addresses;
		Journal.BatteryConfirmedAtLeast50Percent = true; Journal.StorageStateOverUSB = PersistentState.Original; Checkpoint();
		bool outcomeUnknown = false;
		try
		{
			io.Identify(); io.RestoreSelector();
			progress("Checking the live " + profile.Version.RawValue + " firmware");
			foreach (var item in profile.Definition.RamChecks.Concat(persistent.Definition.RamChecks))
				if (!Bytes.Same(io.Read(item.Address, item.Bytes.Length), item.Bytes))
					throw new CameraError(item.Label + " differs from the verified S9 " + profile.Version.RawValue + " firmware. Start the camera with no SD card, after the battery was out for 30 seconds");
			if (!LayoutMatches(io)) throw new CameraError("Camera storage layout differs");
			io.CheckCard();
			byte[] region = io.Read(a.LoaderAddress, ConsolePolicy.Region), hook = io.Read(a.Hook & ~7UL, 16);
			if (!Bytes.Same(io.Read(a.LoaderAddress, ConsolePolicy.Region), region) || !Bytes.Same(io.Read(a.Hook & ~7UL, 16), hook)) throw new CameraError("Camera RAM changed during backup");
			save("install-original-helper-RAM.bin", region); save("install-original-hook-RAM.bin", hook);
			originalRegion = region; originalHook = hook;
			progress("Checking the firmware blocks in the camera");
			if (Survey() != PersistentState.Original) throw new CameraError("The firmware in the camera is not the original firmware read over USB");
			Journal.StorageStateInCamera = PersistentState.Original;
			var steps = persistent.Definition.Install; int expectedFrom = PersistentState.Original;
			for (int index = 0; index < steps.Count; index++)
			{
				var step = steps[index];
				if (step.From != expectedFrom) throw new CameraError("Invalid installation sequence");
				progress($"Installing Pro mode · firmware step {index + 1}/{steps.Count}. Keep USB and battery connected.");
				Load(persistent.InstallBlobs[index]);
				Journal.State = "about-to-write"; Journal.PendingStep = step.File; Journal.FlashWriteAttempted = true; Journal.StorageStateInCamera = null; Checkpoint();
				willWrite();
				io.Point(a.LoaderAddress); outcomeUnknown = true; long result = io.Call(null, null); io.Sync(); uint[] record = Words(); outcomeUnknown = false;
				Journal.Results.Add(new PersistentUninstaller.StepResult { Step = step.File, Result = result, Record = record });
				try { PersistentUninstaller.Validate(result, record, step); Journal.HelperFault = false; } catch { Journal.HelperFault = true; }
				Checkpoint();
				PersistentUninstaller.Validate(result, record, step);
				expectedFrom = step.To; Journal.CompletedSteps.Add(step.File); Journal.PendingStep = null; Journal.State = "step-verified"; Checkpoint();
				io.Identify();
			}
			progress("Verifying all bytes in the affected firmware blocks");
			int? finalState = Survey(); Journal.StorageStateInCamera = finalState;
			if (finalState != PersistentState.Complete) throw new CameraError("The written firmware blocks failed verification in the camera");
			RestoreHelper();
			Journal.State = "awaiting-factory-USB-verification"; Checkpoint();
			progress("Firmware steps verified. Reconnect USB for the final storage check.");
		}
		catch (Exception error)
		{
			// As in PersistentUninstaller: after a write, learn what the camera holds, put RAM back,
			// journal the stop, and say whether the firmware is known to be in a working state.
			if (Journal.FlashWriteAttempted)
			{
				if (outcomeUnknown) try { io.Identify(); Journal.RecordAfterStop = Words(); } catch { Journal.RecordAfterStop = null; }
				if (Journal.StorageStateInCamera is null) try { io.Identify(); Journal.StorageStateInCamera = Survey(); } catch { Journal.StorageStateInCamera = null; }
			}
			string? cleanup = null;
			try { RestoreHelper(); } catch (Exception cleanupError) { cleanup = cleanupError.Message; }
			Journal.State = "stopped"; Journal.Error = error.Message + (cleanup is null ? "" : "\nRAM cleanup: " + cleanup);
			try { Checkpoint(); } catch { }
			if (!Journal.FlashWriteAttempted)
				throw new CameraError($"{Journal.Error}\nNo firmware write was sent; the firmware is as it was ({PersistentProfile.Describe(PersistentState.Original)}).");
			if (Journal.StorageStateInCamera is int state && !Journal.HelperFault && !outcomeUnknown && PersistentState.HasBooted(state))
				throw new CameraError($"{Journal.Error}\nThe camera's firmware is in a known, working state: {PersistentProfile.Describe(state)}. {PersistentUninstaller.RestartAdvice}");
			string stateText = Journal.StorageStateInCamera is int now ? "The camera reports its firmware blocks as " + PersistentProfile.Describe(now) + "." : "Firmware may be partially written.";
			throw new CameraError($"{Journal.Error}\n{stateText} {PersistentUninstaller.KeepPoweredAdvice} Or open the session report.", true);
		}
	}
}
