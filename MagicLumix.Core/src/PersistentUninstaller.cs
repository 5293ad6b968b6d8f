/*
 * Removes the persistent add-on by running helper blobs in camera RAM. Uninstall first checks live
 * RAM against known firmware bytes and backs up the loader region and hook window. It then uses
 * Survey to confirm that the three firmware blocks match the state read over USB. Load writes each
 * removal step's blob over a copy of that backup, the blob is called, and Validate checks its
 * 16-word result record before the next step starts. Checkpoint saves the journal before and after
 * each write, so a stop leaves the last step on record. RestoreHelper puts the backed-up RAM back
 * on success, on a dry run and on failure, and the catch block picks recovery advice from what is
 * known of the firmware state.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace MagicLumix.Core;

/// <summary>
/// One instance serves one Uninstall run: the backups and the helperChanged flag are filled during
/// that call and read by Load and RestoreHelper.
/// </summary>
internal sealed class PersistentUninstaller
{
    /// <summary>
    /// Chosen by Advice, and by the known-state failure path, when the firmware state counts as
    /// booted, so a full power cycle is advised.
    /// </summary>
    public const string RestartAdvice =
        "Switch the camera off and disconnect USB. Take the SD card out and leave it out. Remove the battery for 30 seconds, then put it back. Start the camera in service mode, wait one minute, then connect USB and try again.";
    /// <summary>
    /// Chosen when the state has not booted or is unknown: it asks for a read-only check without
    /// powering off.
    /// </summary>
    public const string KeepPoweredAdvice =
        "Keep the camera powered. Do not switch it off or pull the battery. Unplug USB, wait 2 seconds, reconnect, and choose Read firmware: that only reads. If it finds a state it knows, the uninstall can be chosen again from there. If it stops again, send TORBETO the session report.";
    private readonly FirmwareProfile profile;
    private readonly PersistentProfile persistent;
    private readonly int startState;
    private readonly RAMActivator io;
    private readonly Action<string, byte[]> save;
    private readonly Action<string> progress;
    private readonly Action willWrite;
    /// <summary>
    /// Backups of the 1664-byte loader region and the 16-byte hook window; they are set only after
    /// the pre-write checks pass, and Load refuses to run without originalRegion.
    /// </summary>
    private byte[]? originalRegion;
    private byte[]? originalHook;
    /// <summary>
    /// True from the moment Load starts writing until RestoreHelper verifies the backup.
    /// </summary>
    private bool helperChanged;

    /// <summary>
    /// Serialized by Checkpoint after each change of state; StorageStateInCamera null means the
    /// block state is unknown, as it is while a step is being written.
    /// </summary>
    public sealed class JournalData
    {
        public string Mode { get; set; } = "uninstall";
        public bool DryRun { get; set; }
        public string State { get; set; } = "preflight";
        public bool BatteryConfirmedAtLeast50Percent { get; set; }
        public bool AutomaticBatteryReading { get; set; }
        /// <summary>
        /// Stays -1 until Uninstall records startState.
        /// </summary>
        public int StorageStateOverUSB { get; set; } = -1;
        public bool? StartupHookActiveInRAM { get; set; }
        public string? LoaderInRAM { get; set; }
        public bool FlashWriteAttempted { get; set; }
        public List<string> CompletedSteps { get; set; } = new();
        public string? PendingStep { get; set; }
        public int? StorageStateInCamera { get; set; }
        public bool HelperFault { get; set; }
        public List<StepResult> Results { get; set; } = new();
        public uint[]? RecordAfterStop { get; set; }
        public string? CallbackLeftByStoppedSession { get; set; }
        public bool HelperRAMRestored { get; set; }
        public bool StorageVerifiedOverUSB { get; set; }
        public string? Error { get; set; }
    }
    /// <summary>
    /// Raw call result and record for one written step, kept whether or not Validate accepted it.
    /// </summary>
    public sealed class StepResult { public string Step { get; set; } = ""; public long Result { get; set; } public uint[] Record { get; set; } = Array.Empty<uint>(); }
    public static bool HasBooted(int state) => PersistentState.HasBooted(state);
    public static string Advice(int state) => HasBooted(state) ? RestartAdvice : KeepPoweredAdvice;
    public JournalData Journal { get; } = new();

    public PersistentUninstaller(
        IConsoleIO console,
        FirmwareProfile profile,
        PersistentProfile persistent,
        int startState,
        Action<string> progress,
        Action<string, byte[]> save,
        Action willWrite)
    {
        this.profile = profile;
        this.persistent = persistent;
        this.startState = startState;
        this.save = save;
        this.progress = progress;
        this.willWrite = willWrite;
        this.io = new RAMActivator(console, profile, progress, save, InstallationMode.Standard);
    }

    /// <summary>
    /// Always writes under the same name, so each call replaces the previous journal snapshot.
    /// </summary>
    void Checkpoint() => save("uninstall-journal.json", Json.Sorted(Journal));

    /// <summary>
    /// Word i comes from bytes 4i to 4i+3 of the 64-byte block at State, so record[3] is bytes 12
    /// to 15.
    /// </summary>
    uint[] Words()
    {
        byte[] block = io.Read(profile.Addresses.State, 64);
        return Enumerable.Range(0, 16).Select(i => Bytes.U32(block, i * 4)).ToArray();
    }

    void Load(byte[] blob)
    {
        // top is WrapperAddress minus LoaderAddress, 0x500 = 1280 bytes, so the blob may not reach
        // the wrapper; it must also be a multiple of 8 bytes.
        int top = (int)(profile.Addresses.WrapperAddress - profile.Addresses.LoaderAddress);
        if (originalRegion is null || blob.Length > top || blob.Length % 8 != 0)
            throw new CameraError("Missing persistent helper backup");
        // Works on a clone so the backup in originalRegion stays intact for RestoreHelper.
        byte[] region = (byte[])originalRegion.Clone();
        Bytes.Replace(region, 0, blob);
        // Offset 1536 is State minus LoaderAddress, so zeroing these 64 bytes clears the record
        // area that Words reads after the call.
        Bytes.Replace(region, 1536, new byte[64]);
        // Set before the write so that a write failing midway is still undone by RestoreHelper.
        helperChanged = true;
        io.Point(profile.Addresses.Return64);
        io.Write(profile.Addresses.LoaderAddress, region);
        io.Sync();
        // 1664 bytes (0x680) spans the helper, wrapper and record area; any mismatch stops the run
        // before the blob is called.
        if (!Bytes.Same(io.Read(profile.Addresses.LoaderAddress, ConsolePolicy.Region), region))
            throw new CameraError("Persistent helper RAM readback failed");
    }

    /// <summary>
    /// Does nothing unless Load changed RAM and both backups exist. Otherwise it writes the backup
    /// back, checks both the region and the hook window, then makes the call with -10 and marks RAM
    /// as restored; a failed check throws and leaves helperChanged true.
    /// </summary>
    void RestoreHelper()
    {
        if (!helperChanged || originalRegion is null || originalHook is null) return;
        io.Identify();
        io.Point(profile.Addresses.Return64);
        io.Write(profile.Addresses.LoaderAddress, originalRegion);
        io.Sync();
        // Hook & ~7 rounds down to an 8-byte boundary: 0x11ca5e4c4 becomes 0x11ca5e4c0, so the 16
        // bytes read cover the 4-byte hook.
        if (!Bytes.Same(io.Read(profile.Addresses.LoaderAddress, ConsolePolicy.Region), originalRegion)
            || !Bytes.Same(io.Read(profile.Addresses.Hook & ~7UL, 16), originalHook))
            throw new CameraError("Uninstaller RAM cleanup could not be verified");
        io.Point(profile.Addresses.Entry);
        io.Call(-10, null);
        helperChanged = false;
        Journal.HelperRAMRestored = true;
    }

    /// <summary>
    /// Runs the block verifier once for each of block indexes 0 to 2 and maps the three reported
    /// hashes to a state with persistent.State; a null result never equals startState or 0 at the
    /// call sites, so it counts as a failure.
    /// </summary>
    int? Survey()
    {
        Load(persistent.BlockVerifier);
        var states = new List<uint>();
        for (int index = 0; index < PersistentProfile.Blocks.Length; index++)
        {
            io.Point(profile.Addresses.LoaderAddress);
            long result = io.Call(null, index);
            io.Sync();
            uint[] record = Words();
            // Accepts only the two known result codes and a record with the expected header,
            // trailer, block index and fixed fields; result 0x53394210 must appear exactly when
            // record[3] equals entry 8 of States for that block, and any disagreement throws.
            if ((result != 0x53394210 && result != -93) || record[0] != 0x53394256
                || record[1] != index || record[2] != PersistentProfile.BlockBytes || record[4] != 0 || record[5] != 0x53394245
                || ((result == 0x53394210) != (record[3] == persistent.Definition.States[PersistentState.Complete].Blocks[index].Fnv)))
                throw new CameraError($"Firmware block {index+1} could not be read in the camera");
            states.Add(record[3]);
        }
        return persistent.State(states.ToArray());
    }

    /// <summary>
    /// Checks the 16-word record a removal step leaves: the fixed header and trailer, the step's
    /// ID, words 4 to 10 equal to step.After, the fixed zero words and the fixed result code.
    /// </summary>
    public static void Validate(long result, uint[] record, PersistentProfile.Removal step)
    {
        if (record.Length != 16 || record[0] != 0x53394E57 || record[1] != step.StepID || record[2] != 4
            || record[3] != 0 || !record.AsSpan(4, 7).SequenceEqual(step.After) || record[11] != 0
            || record[12] != 0 || record[13] != 0x53394E45 || result != 0x53394E50)
            throw new CameraError("Uninstall step " + step.File + " was not confirmed. No further firmware write will be sent.");
    }

    /// <summary>
    /// With dryRun, all checks and the block survey run, RAM is restored, and the method returns
    /// before any removal step.
    /// </summary>
    public void Uninstall(bool batteryConfirmed, bool dryRun = false)
    {
        if (!batteryConfirmed) throw new CameraError("Uninstalling Pro mode requires confirmation that the battery is at least 50% charged");
        // Only states 1 to 8 have something to remove; any other value is refused before any
        // camera access.
        if (startState < 1 || startState > PersistentState.Complete) throw new CameraError("This camera has no Pro mode installation to remove");
        var a = profile.Addresses;
        Journal.BatteryConfirmedAtLeast50Percent = true;
        Journal.StorageStateOverUSB = startState;
        Journal.DryRun = dryRun;
        // Saved before any camera I/O, so a journal exists even if the first read fails.
        Checkpoint();
        // True only between the step call and the reading of its record, the window in which the
        // write's outcome is not yet known.
        bool outcomeUnknown = false;
        try
        {
            io.Identify();
            io.RestoreSelector();
            progress("Checking the live " + profile.Version.RawValue + " firmware");
            bool hookActive = false, hookSeen = false, pointerSeen = false;
            ulong? stoppedCallback = null;
            // Values the diagnostic pointer may hold after a session was stopped; finding one is
            // tolerated and remembered as stoppedCallback.
            var approved = new[] { a.Return64, a.Core, a.DataSync, a.InstructionSync, a.LoaderAddress };
            foreach (var item in profile.Definition.RamChecks)
            {
                byte[] expected = item.Bytes;
                byte[] live = io.Read(item.Address, expected.Length);
                // When this check covers all 4 hook bytes and they equal Branch, the expected
                // bytes are patched so the comparison passes, and the hook is noted as active; for
                // example, a check starting at 0x11ca5e4c0 puts the hook at offset 4.
                if (item.Address <= a.Hook && a.Hook + 4 <= item.Address + (ulong)expected.Length)
                {
                    int offset = (int)(a.Hook - item.Address);
                    hookSeen = true;
                    if (Bytes.Same(Bytes.Sub(live, offset, 4), a.Branch)) { Bytes.Replace(expected, offset, a.Branch); hookActive = true; }
                }
                if (item.Address <= a.Pointer && a.Pointer + 8 <= item.Address + (ulong)expected.Length)
                {
                    int offset = (int)(a.Pointer - item.Address);
                    ulong current = Bytes.U64(live, offset);
                    pointerSeen = true;
                    // LoaderAddress + 148 (0x11e5aa494) in the pointer means the loader is live,
                    // so the run stops before any write.
                    if (current == a.LoaderAddress + 148)
                        throw new CameraError("Magic Lumix is running in the camera: it was started with a Magic Lumix SD card in it, or switched off and on without taking the battery out. Uninstall needs a camera started with no SD card, after the battery was out for 30 seconds");
                    // Any other pointer value that is not in approved makes the comparison below
                    // fail.
                    if (approved.Contains(current)) { Bytes.Replace(expected, offset, Bytes.Word(current)); stoppedCallback = current; }
                }
                if (!Bytes.Same(live, expected))
                    throw new CameraError(item.Label + " differs from the verified S9 " + profile.Version.RawValue + " firmware");
            }
            // Without checks covering both locations, neither case above could be judged, so the
            // run stops.
            if (!hookSeen || !pointerSeen) throw new CameraError("Missing start-up call or diagnostic callback check");
            Journal.CallbackLeftByStoppedSession = stoppedCallback is null ? null : $"0x{stoppedCallback.Value:x}";
            // These checks are compared as given, with no patching.
            foreach (var item in persistent.Definition.RamChecks)
                if (!Bytes.Same(io.Read(item.Address, item.Bytes.Length), item.Bytes))
                    throw new CameraError(item.Label + " differs from the verified S9 2.1 firmware");
            if (!PersistentActivator.LayoutMatches(io)) throw new CameraError("Camera storage layout differs");
            // Each area is read twice; differing reads mean RAM changed in between, and the backup
            // could not be relied on.
            byte[] region = io.Read(a.LoaderAddress, ConsolePolicy.Region);
            byte[] hook = io.Read(a.Hook & ~7UL, 16);
            if (!Bytes.Same(io.Read(a.LoaderAddress, ConsolePolicy.Region), region) || !Bytes.Same(io.Read(a.Hook & ~7UL, 16), hook))
                throw new CameraError("Camera RAM changed during backup");
            Journal.StartupHookActiveInRAM = hookActive;
            byte[] restoredRegion = region;
            if (hookActive)
            {
                // stateOffset is State minus LoaderAddress, 1536, where the four expected state
                // words must sit; the wrapper must sit at offset top, 1280.
                int top = (int)(a.WrapperAddress - a.LoaderAddress), stateOffset = (int)(a.State - a.LoaderAddress);
                uint[] expectedState = { RAMActivator.Started, RAMActivator.StartedMark, RAMActivator.StartedEnd, profile.Version.Tag };
                // Zero is true when the range holds no nonzero byte, and an empty range counts as
                // zero; Blank checks the gaps from 944 to 1280, from after the wrapper up to 1536,
                // and from 1552 to 1600.
                bool Zero(int from, int to) => !region.AsSpan(from, to - from).ContainsAnyExcept((byte)0);
                bool Blank() => Zero(944, top) && Zero(top + profile.Wrapper.Length, stateOffset) && Zero(stateOffset + 16, 1600);
                if (!Bytes.Same(Bytes.Sub(region, top, profile.Wrapper.Length), profile.Wrapper))
                    throw new CameraError("The Magic Lumix loader in camera memory is not one this app installed");
                if (stoppedCallback is null)
                {
                    // The first 944 bytes are the loader; their SHA-256 must match a known
                    // adapter, whose key is journaled.
                    string loader = Bytes.Sha256(Bytes.Prefix(region, 944));
                    Journal.LoaderInRAM = persistent.Definition.Adapters.FirstOrDefault(p => p.Value == loader).Key
                        ?? throw new CameraError("The Magic Lumix loader in camera memory is not one this app installed");
                    if (!Enumerable.Range(0, 4).Select(i => Bytes.U32(region, stateOffset + i * 4)).SequenceEqual(expectedState))
                        throw new CameraError("The camera started with an SD card that holds Magic Lumix files, or its loader has not finished starting");
                    if (!Blank()) throw new CameraError("The camera was not started with the battery taken out first: its memory still holds Magic Lumix data from earlier use");
                    restoredRegion = region;
                }
                else
                {
                    // With a stopped session, a fresh region is built instead: 1600 zero bytes,
                    // then bytes 1600 to 1663 as read, with the profile loader at 0, the wrapper
                    // at top and the four state words at 1536 to 1551.
                    byte[] updated = Bytes.Concat(new byte[1600], Bytes.SuffixFrom(region, 1600));
                    Bytes.Replace(updated, 0, profile.Loader);
                    Bytes.Replace(updated, top, profile.Wrapper);
                    for (int index = 0; index < expectedState.Length; index++) Bytes.Put(updated, expectedState[index], stateOffset + index * 4);
                    restoredRegion = updated;
                    Journal.LoaderInRAM = "updated (rewritten after a stopped session)";
                }
            }
            if (stoppedCallback is not null)
            {
                progress("Clearing what a stopped session left in camera memory");
                // The raw region is saved before anything is overwritten.
                save("uninstall-RAM-left-by-stopped-session.bin", region);
                io.Point(a.Return64);
                // Written only when the rebuilt region differs, and verified by readback.
                if (!Bytes.Same(restoredRegion, region))
                {
                    io.Write(a.LoaderAddress, restoredRegion);
                    io.Sync();
                    if (!Bytes.Same(io.Read(a.LoaderAddress, ConsolePolicy.Region), restoredRegion))
                        throw new CameraError("Camera RAM could not be put right after a stopped session");
                }
                io.Point(a.Entry);
            }
            io.Call(-10, null);
            // Both backups are saved to files and kept in fields; Load needs originalRegion, so
            // this must happen before Survey.
            save("uninstall-original-helper-RAM.bin", restoredRegion);
            save("uninstall-original-hook-RAM.bin", hook);
            originalRegion = restoredRegion;
            originalHook = hook;
            progress("Checking the firmware blocks in the camera");
            int? stateInCamera = Survey();
            // A null survey result also fails here.
            if (stateInCamera != startState) throw new CameraError("The firmware in the camera is not in the state read over USB");
            Journal.StorageStateInCamera = startState;
            if (dryRun)
            {
                // Survey loaded the verifier, so RAM is put back before the dry run is reported.
                RestoreHelper();
                Journal.State = "dry-run-passed";
                Checkpoint();
                progress("Dry run passed. Nothing was written to the firmware.");
                return;
            }
            // Keeps each step's original index so that RemovalBlobs[index] matches it, and drops
            // steps starting above startState.
            var steps = persistent.Definition.Removal.Select((step, index) => (index, step))
                .Where(p => p.step.From <= startState).ToList();
            int expectedFrom = startState;
            for (int number = 0; number < steps.Count; number++)
            {
                var (index, step) = steps[number];
                // Steps must chain: the first starts at startState and each next one at the
                // previous step's To; for example, from state 3 a kept step from 3 to 1 must be
                // followed by one starting at 1, else the run stops before loading it.
                if (step.From != expectedFrom) throw new CameraError("Invalid uninstall sequence");
                progress($"Uninstalling Pro mode · firmware step {number+1}/{steps.Count}. Keep USB and battery connected.");
                Load(persistent.RemovalBlobs[index]);
                // The journal is saved as about-to-write, with the block state set to unknown,
                // before willWrite and the call, so a stop during the write leaves the pending
                // step on record.
                Journal.State = "about-to-write";
                Journal.PendingStep = step.File;
                Journal.FlashWriteAttempted = true;
                Journal.StorageStateInCamera = null;
                Checkpoint();
                willWrite();
                io.Point(a.LoaderAddress);
                outcomeUnknown = true;
                long result = io.Call(null, null);
                io.Sync();
                uint[] record = Words();
                outcomeUnknown = false;
                Journal.Results.Add(new StepResult { Step = step.File, Result = result, Record = record });
                // This first Validate only sets HelperFault so the journal records it; the second,
                // after Checkpoint, throws on the same failure.
                try
                {
                    Validate(result, record, step);
                    Journal.HelperFault = false;
                }
                catch
                {
                    Journal.HelperFault = true;
                }
                Checkpoint();
                Validate(result, record, step);
                expectedFrom = step.To;
                Journal.CompletedSteps.Add(step.File);
                Journal.PendingStep = null;
                Journal.State = "step-verified";
                Checkpoint();
                io.Identify();
            }
            progress("Verifying all bytes in the affected firmware blocks");
            // After all steps, the blocks must report state 0.
            int? finalState = Survey();
            Journal.StorageStateInCamera = finalState;
            if (finalState != PersistentState.Original) throw new CameraError("The restored firmware blocks failed verification in the camera");
            RestoreHelper();
            Journal.State = "awaiting-factory-USB-verification";
            Checkpoint();
            progress("Firmware steps verified. Reconnect USB for the final storage check.");
        }
        catch (Exception error)
        {
            string message = error.Message;
            // After a write was sent, the catch tries to learn what happened: it reads the record
            // if the write's outcome was unknown and surveys the blocks if their state is unknown;
            // each read that fails leaves null.
            if (Journal.FlashWriteAttempted)
            {
                if (outcomeUnknown)
                    try { io.Identify(); Journal.RecordAfterStop = Words(); } catch { Journal.RecordAfterStop = null; }
                if (Journal.StorageStateInCamera is null)
                    try { io.Identify(); Journal.StorageStateInCamera = Survey(); } catch { Journal.StorageStateInCamera = null; }
            }
            string? cleanup = null;
            // A cleanup error is appended to the message rather than replacing the original error.
            try { RestoreHelper(); }
            catch (Exception cleanupError) { cleanup = cleanupError.Message; }
            Journal.State = "stopped";
            Journal.Error = message + (cleanup is null ? "" : "\nRAM cleanup: " + cleanup);
            // A failing journal save is ignored so that the error below is still thrown.
            try { Checkpoint(); } catch { }
            // Three outcomes follow: with no write sent, the firmware is unchanged; a known booted
            // state with a confirmed step result allows a restart; anything else asks to keep the
            // camera powered.
            if (!Journal.FlashWriteAttempted)
                throw new CameraError($"{Journal.Error}\nNo firmware write was sent; the firmware is as it was ({PersistentProfile.Describe(startState)}). {Advice(startState)}", !HasBooted(startState));
            if (Journal.StorageStateInCamera is int state && !Journal.HelperFault && !outcomeUnknown && PersistentState.HasBooted(state))
                throw new CameraError($"{Journal.Error}\nThe camera's firmware is in a known, working state: {PersistentProfile.Describe(state)}. {RestartAdvice}");
            string stateText = Journal.StorageStateInCamera is int stateNow
                ? "The camera reports its firmware blocks as " + PersistentProfile.Describe(stateNow) + "."
                : "Firmware may be partially written.";
            throw new CameraError($"{Journal.Error}\n{stateText} {KeepPoweredAdvice} Or open the session report.", true);
        }
    }
}
