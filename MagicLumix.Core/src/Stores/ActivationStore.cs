/*
 * Holds the UI state for preparing an SD card, installing, verifying or uninstalling the firmware
 * extension, reading the firmware state and running the camera tester, and drives each of these as
 * a phase machine. Refresh is the pump: it rescans USB and, depending on Phase, Operation,
 * activationRequested and the single attached device's mode and serial, hands that camera to the
 * matching step (check, install, uninstall, verify, console release or console test). Each camera
 * step sets Busy, either moves Phase forward or calls StopWithError, then fetches SessionURL from
 * the session and clears Busy, so a later Refresh can pick up the next replug. Public actions
 * check guard properties first and return quietly when refused. KeepPowered and the disclaimer
 * acceptance are read from and written to Preferences so they survive an app restart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MagicLumix.Core.Stores;

/// <summary>
/// Settable properties with a backing field call Notify in their setters. Auto-properties such as
/// Scanning, DryRun or TesterChecks change without a notification of their own, so a view only sees
/// them when another property notifies.
/// </summary>
public sealed class ActivationStore : Observable
{
    private WorkspaceSection section;
    /// <summary>
    /// Main flow state. Refresh and PrimaryAction read it to choose the next camera step.
    /// </summary>
    private ActivationPhase phase;
    private bool busy;
    private string status = "Provide a formatted card and click start";
    private string? error;
    private TesterPhase testerPhase;
    private string? testerError;
    /// <summary>
    /// Set once the tester's console was asked to go back. Refresh clears it as soon as the
    /// attached device is no longer a console.
    /// </summary>
    private bool testerConsoleReleased;
    private bool testerReleasing;
    private string? sessionURL;
    private CardPreparationResult? cardResult;
    private string cardStatus = "";
    private bool? cardEjected;
    private bool wizardPresented;
    private bool cardNeedsTransfer;
    private bool launcherConfirmed;
    private InstallationMode mode;
    private bool batteryConfirmed;
    private bool sleepOffConfirmed;
    /// <summary>
    /// Snapshot of BatteryConfirmed taken in StartInstall and passed to EnableConsole, so unticking
    /// the box later does not change what the running job was told.
    /// </summary>
    private bool requestedBatteryConfirmation;
    private CameraOperation operation;
    private bool uninstallBatteryConfirmed;
    private bool uninstallSleepOffConfirmed;
    private bool uninstallCardOutConfirmed;
    /// <summary>
    /// Firmware state from the last read. ConfirmUninstall refuses unless it is at least 1.
    /// </summary>
    private int? foundState;
    private bool keepPowered;
    /// <summary>
    /// Set when ReleaseConsole starts for the main flow, so Refresh does not ask the same console
    /// twice; Refresh clears it when no console is attached.
    /// </summary>
    private bool consoleReleased;
    private bool verifyFallbackOffered;
    /// <summary>
    /// Start of the replug wait after a write. Refresh compares it with DateTime.UtcNow against
    /// VerifyFallbackDelay, and it is null when no such wait is running.
    /// </summary>
    private DateTime? verifyWaitStarted;
    private bool legalDisclaimerAccepted;
    private readonly Preferences preferences;
    /// <summary>
    /// True while a camera job is in flight, from StartInstall, StartFirmwareRead or
    /// ConfirmUninstall until the job ends or stops. Refresh only drives camera steps while it is
    /// set, and several Can* gates refuse while it is set.
    /// </summary>
    private bool activationRequested;
    /// <summary>
    /// Null when no session was given and none could be created; almost every camera action then
    /// returns early.
    /// </summary>
    private readonly ICameraSession? service;
    internal ICameraSession? Service => service;
    private bool driverSetupRunning;

    /// <summary>
    /// Host-supplied hooks. Each is optional: when a hook is null, the action that needs it is
    /// skipped or, for RunDriverSetup, not offered.
    /// </summary>
    public Func<string, Task<string?>>? PickCardFolder;
    public Action<string>? OpenFolder;
    public Action<string>? RevealFile;
    public Action<string>? CopyText;
    public Func<string, Task<string?>>? RunDriverSetup;
    public const string DriverNeeded = "S9 in service mode. Windows needs a one-time USB driver setup for it: choose Set up USB driver (administrator permission).";

    public WorkspaceSection Section { get => section; set { section = value; Notify(); } }
    public ActivationPhase Phase { get => phase; set { phase = value; Notify(); } }
    /// <summary>
    /// Notifies only when the scanned list differs by SequenceEqual, so repeated polls that see the
    /// same devices do not redraw the view.
    /// </summary>
    public List<CameraDevice> Devices { get => devices; private set { if (devices.SequenceEqual(value)) return; devices = value; Notify(); } }
    public bool Busy { get => busy; set { busy = value; Notify(); } }
    /// <summary>
    /// Guards Refresh against re-entry while a scan is still awaiting the session.
    /// </summary>
    public bool Scanning { get; private set; }
    public string Status { get => status; set { status = value; Notify(); } }
    public string? Error { get => error; set { error = value; Notify(); } }
    /// <summary>
    /// Timestamped lines appended by Log. CopySession joins them for the clipboard.
    /// </summary>
    public List<string> Events { get; } = [];

    /// <summary>
    /// Transcript built by AppendConsole and capped at 600 lines. Each camera job and tester run
    /// replaces it with a new empty list.
    /// </summary>
    public List<string> ConsoleLines { get; private set; } = [];

    // ---- Camera Tester ----
    public TesterPhase TesterPhase { get => testerPhase; private set { testerPhase = value; Notify(); } }
    /// <summary>
    /// Ordered results shown to the user. TestServiceMode starts the list with the USB check,
    /// RunConsoleTest appends the console's own results, and AnswerScreen adds the final one.
    /// </summary>
    public List<TesterCheck> TesterChecks { get; private set; } = [];
    public string? TesterSerial { get; private set; }
    public int? TesterState { get; private set; }
    public string? TesterError { get => testerError; private set { testerError = value; Notify(); } }
    /// <summary>
    /// Covers the tester phases where a run is in progress or waits on the user. Idle, Read and
    /// Done are not included, so other actions are only blocked mid-run.
    /// </summary>
    public bool TesterActive => TesterPhase == TesterPhase.Reading
        || TesterPhase is TesterPhase.Armed or TesterPhase.Running or TesterPhase.AskScreen or TesterPhase.ShowingBars;

    /// <summary>The camera can be read only when the app is idle and nothing is mid-install/mid-verify.
    /// A camera showing the HJ console is an answer, not an error – the tester says so.</summary>
    public bool CanTestCamera => LegalDisclaimerAccepted && !Busy && !activationRequested
        && !KeepPowered && !MustFinishVerification && Phase != ActivationPhase.Recovery && service != null
        && !TesterActive;

    // ---- Camera Tester: how the camera's answers are read ----

    /// <summary>Whether the HJ console checks can be offered for the firmware just read.</summary>
    public bool TesterConsoleOffered => TesterPhase == TesterPhase.Read && TesterState is { } s && PersistentState.HasBooted(s);

    /// <summary>Reads the camera again in service mode and, when a persistent install is found, offers the
    /// restart that reads its answers over USB.</summary>
    public async Task TestServiceMode()
    {
        // Needs exactly one attached device in service mode whose driver is in place; otherwise
        // nothing happens and no tester state changes.
        if (!CanTestCamera || service == null || Device is not { IsService: true, NeedsDriver: false } device) return;
        Busy = true;
        // The previous run's results are cleared before reading, so a failure below leaves only
        // this run's checks.
        TesterPhase = TesterPhase.Reading;
        TesterError = null;
        TesterChecks = [];
        TesterSerial = null;
        TesterState = null;
        ConsoleLines = [];
        // Recorded as passed before the read, because the guard above already required the device
        // to be attached in service mode.
        TesterChecks.Add(new TesterCheck("Camera found on USB", true, device.DisplayIdentity + " in service mode"
                                         + (device.Link is { } link ? " · " + USBLinkText.Label(link) : "")));
        Log("Camera Tester: reading the camera in service mode…");
        try
        {
            // Any exception from the read ends the run in Done with its message as TesterError.
            // The two checks below are only added when the read returns.
            var state = await service.ReadFirmwareState(device, Progress);
            TesterChecks.Add(new TesterCheck("Service mode connection", true, "identity, firmware 2.1 and storage layout confirmed"));
            TesterChecks.Add(new TesterCheck("Firmware read twice over USB", true, "found " + PersistentState.Describe(state)));
            TesterState = state;
            TesterSerial = device.Serial;
            TesterPhase = TesterPhase.Read;
            // When HasBooted is false for the state read, the camera has to stay powered, so
            // KeepPowered is persisted. That in turn blocks CanTestCamera and StartInstall until a
            // later read clears it.
            if (!PersistentState.HasBooted(state)) SetKeepPowered(true);
            Log("Camera Tester: service mode passed. Found " + PersistentState.Describe(state) + ".");
        }
        catch (Exception failure)
        {
            TesterError = failure.Message;
            TesterPhase = TesterPhase.Done;
            // Only a CameraError flagged RequiresRecovery keeps the camera powered; any other
            // failure just ends the run.
            if (failure is CameraError cameraError && cameraError.RequiresRecovery) SetKeepPowered(true);
            Log("Camera Tester stopped: " + failure.Message);
        }
        // Runs after both success and failure, so the session folder shown matches whatever the
        // session recorded.
        SessionURL = await service.SessionFolder();
        Busy = false;
    }

    /// <summary>Enables the camera's USB console while in service mode, then waits for the camera to be
    /// reconnected with its console running.</summary>
    public async Task StartConsoleTest()
    {
        // Offered only after a successful read of a booted install, with the same camera (same
        // serial) still attached in service mode and no keep-powered hold.
        if (!TesterConsoleOffered || Busy || KeepPowered || service == null
            || Device is not { IsService: true } device || device.Serial != TesterSerial) return;
        Busy = true;
        TesterError = null;
        try
        {
            await service.EnableTesterConsole(device, Progress);
            // Armed makes Refresh wait for this serial to come back as a console and then call
            // RunConsoleTest.
            TesterPhase = TesterPhase.Armed;
            // Remembered so Refresh and CameraWaitStatus recognise this console as the tester's
            // and can put it back if the main flow meets it later.
            TesterLeftConsoleSerial = device.Serial;   // the firmware will reattach as its own HJ console, not service mode
            Log("Camera Tester: leave the camera on. Unplug the USB cable, wait 2 seconds and reconnect it.");
        }
        catch (Exception failure) { TesterError = failure.Message; TesterPhase = TesterPhase.Done; Log("Camera Tester stopped: " + failure.Message); }
        SessionURL = await service.SessionFolder();
        Busy = false;
    }

    /// <summary>
    /// Started only from Refresh when an Armed tester sees its camera come back as a console; the
    /// guard repeats those conditions so a late or duplicate call does nothing.
    /// </summary>
    private async Task RunConsoleTest(CameraDevice device)
    {
        if (TesterPhase != TesterPhase.Armed || Busy || service == null || !device.IsConsole || device.Serial != TesterSerial) return;
        Busy = true;
        TesterPhase = TesterPhase.Running;
        ConsoleLines = [];
        Log("Camera Tester: checking the HJ console…");
        try
        {
            // The callback switches between Running and ShowingBars as the camera reports its test
            // screen on or off. It only acts while in one of those two phases, so a callback
            // arriving after the run has ended cannot bring the phase back.
            var results = await service.TestConsole(device, true, on =>
                Post(() => { if (TesterPhase is TesterPhase.Running or TesterPhase.ShowingBars) TesterPhase = on ? TesterPhase.ShowingBars : TesterPhase.Running; }),
                Progress);
            TesterChecks.AddRange(results);
            // Asking the camera to leave its console succeeding is the one check that means it really left -- everything else
            // revolves around having put the console there.
            if (results.Any(c => c.Label == "USB selector put back" && c.Passed))
            {
                TesterConsoleReleased = true;
                // Clearing the tester's serial stops the main flow from trying to put this console
                // back again.
                TesterLeftConsoleSerial = null;
            }
            // Passed colour bars still need the user's eyes, so the tester waits in AskScreen; any
            // other outcome ends the run. Example: "Colour bars" passed gives AskScreen, while a
            // missing or failed check gives Done.
            TesterPhase = results.Any(c => c.Label == "Colour bars" && c.Passed) ? TesterPhase.AskScreen : TesterPhase.Done;
            Log("Camera Tester: console checks finished.");
        }
        catch (Exception failure) { TesterError = failure.Message; TesterPhase = TesterPhase.Done; Log("Camera Tester stopped: " + failure.Message); }
        SessionURL = await service.SessionFolder();
        Busy = false;
    }

    public bool TesterConsoleReleased { get => testerConsoleReleased; private set { testerConsoleReleased = value; Notify(); } }
    public string? TesterLeftConsoleSerial { get; private set; }
    public bool TesterReleasing { get => testerReleasing; private set { testerReleasing = value; Notify(); } }
    /// <summary>
    /// Offered for an attached console not yet released, under the same idle conditions as reading
    /// the camera.
    /// </summary>
    public bool CanReleaseTesterConsole => CanTestCamera && Device?.IsConsole == true && !TesterConsoleReleased;

    /// <summary>Says why a connected camera is not in service mode yet - which, once the console is showing, is usually
    /// the whole point of this hint.</summary>
    public string? TesterConnectionHint
    {
        get
        {
            if (!CanTestCamera) return null;
            var device = Device;
            // Device is null both with no camera and with several; only the several-camera case
            // gets a hint.
            if (device == null) return Devices.Count == 0 ? null : "Connect only one camera.";
            if (device.IsService) return null;
            // A console the user has already released only needs a replug; an unreleased one needs
            // the Put back action or a fresh start in service mode.
            if (device.IsConsole)
            {
                return TesterConsoleReleased
                    ? "The camera returns to service mode when its USB cable is reconnected."
                    : "The camera is showing its HJ console from an earlier test, so service mode is not available. Click "
                        + "Put back to service mode, then unplug and reconnect USB. Or switch the camera off and start it in service mode again.";
            }
            return "The camera is connected, but not in service mode. Switch it off, then hold Playback + AF-ON + Down (on "
                + "d-pad) while switching it on.";
        }
    }

    /// <summary>True once the camera's console has been put back and only unplugging and reconnecting USB is left.</summary>
    public bool TesterNeedsReplug => TesterConnectionHint != null && Device is { IsConsole: true } && TesterConsoleReleased;

    /// <summary>Asks a camera caught on its HJ console to put its own console back in factory USB mode, without going
    /// through install at all -- so the Camera Tester view stays reachable and the next run can enable service mode.</summary>
    public async Task ReleaseTesterConsole()
    {
        // Works on any attached console, not only one the tester armed, as long as it has not been
        // released yet.
        if (!CanReleaseTesterConsole || service == null || Device is not { IsConsole: true } device) return;
        Busy = true;
        TesterReleasing = true;
        TesterError = null;
        ConsoleLines = [];
        Log("Camera Tester: putting the camera back to service mode…");
        try
        {
            await service.ReleaseConsole(device, Progress);
            // Marks the console as released so TesterConnectionHint switches to the replug text.
            // On failure it stays unreleased, so the button is still offered for another try.
            TesterConsoleReleased = true;
            TesterLeftConsoleSerial = null;
            Log("Camera Tester: unplug USB, wait 2 seconds and reconnect it for service mode.");
        }
        catch (Exception failure)
        {
            TesterError = failure.Message;
            Log("Camera Tester: the camera's console did not answer. " + failure.Message);
        }
        SessionURL = await service.SessionFolder();
        // TesterReleasing is cleared together with Busy, after the session folder has been
        // fetched.
        TesterReleasing = false;
        Busy = false;
    }

    /// <summary>Answers the question the camera cannot answer for itself: was the test screen really seen?</summary>
    public void AnswerScreen(bool seen)
    {
        // Only answers an open question; a second click after Done is ignored.
        if (TesterPhase != TesterPhase.AskScreen) return;
        TesterChecks.Add(new TesterCheck("Colour bars seen on the camera screen", seen, seen ? "confirmed by you" : "not seen"));
        TesterPhase = TesterPhase.Done;
        Log(seen ? "Camera Tester: colour bars seen on the camera screen." : "Camera Tester: colour bars were not seen on the camera screen.");
    }

    public void ResetTester()
    {
        // Refused while a read or console test is running or the screen question is open, so a
        // reset cannot drop results mid-run. Resetting from Armed stops Refresh from starting the
        // console test.
        if (Busy || TesterPhase is not (TesterPhase.Idle or TesterPhase.Read or TesterPhase.Armed or TesterPhase.Done)) return;
        TesterChecks = [];
        TesterSerial = null;
        TesterState = null;
        TesterError = null;
        TesterPhase = TesterPhase.Idle;
    }

    /// <summary>Only script lines, separated - animation and noise removal happen at the source.</summary>
    public void AppendConsole(string text)
    {
        // Splits a chunk into trimmed, non-empty lines. A chunk of only whitespace and newlines
        // adds nothing and sends no notification.
        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0) return;
        // A first line starting with "› " is the command that produced the chunk. It is shown as
        // "> command", and later lines equal to the command or to a bare ">" are dropped as echo.
        // Example: "› ls\nls\na.bin\n>" adds "> ls" and "a.bin".
        if (lines[0].StartsWith("› "))
        {
            // camera-ahoy sends the firmware's echo on the same chunk as the prompt that ran it; show them as one entry.
            var command = lines[0][2..];
            lines.RemoveAt(0);
            ConsoleLines.Add("> " + command);
            ConsoleLines.AddRange(lines.Where(l => l != command && l != ">"));
        }
        else
        {
            ConsoleLines.AddRange(lines);
        }
        // Keeps only the newest 600 lines by dropping the oldest. Example: with 605 lines, the
        // first 5 are removed.
        if (ConsoleLines.Count > 600) ConsoleLines.RemoveRange(0, ConsoleLines.Count - 600);
        // ConsoleLines is changed in place and has no notifying setter, so the change is announced
        // here.
        Notify();
    }
    /// <summary>
    /// Backing list for Devices. It starts empty, so the SequenceEqual in the setter always has a
    /// list to compare with.
    /// </summary>
    private List<CameraDevice> devices = [];
    public string? SessionURL { get => sessionURL; set { sessionURL = value; Notify(); } }
    public CardPreparationResult? CardResult { get => cardResult; set { cardResult = value; Notify(); } }
    public string CardStatus { get => cardStatus; set { cardStatus = value; Notify(); } }
    public bool? CardEjected { get => cardEjected; set { cardEjected = value; Notify(); } }
    public string[]? PreparedFeatures { get; set; }
    /// <summary>
    /// Recorded by ChooseCardDestination. CardIsReady compares it with Licensing.AccessRevision to
    /// tell whether the card still matches the licence.
    /// </summary>
    public int? PreparedAccessRevision { get; set; }
    public LicensingStore Licensing { get; }

    /// <summary>False once Licensing has received a new key since the card was last prepared.</summary>
    public bool CardIsReady => CardResult != null && PreparedAccessRevision == Licensing.AccessRevision
        && !Licensing.HasPendingKey;
    /// <summary>
    /// Card setup is allowed from the resting and waiting phases, never while a camera step is
    /// running.
    /// </summary>
    public bool CanConfigureCard => !Busy && Phase is ActivationPhase.Connect or ActivationPhase.WaitingForCamera or ActivationPhase.NeedsCard or ActivationPhase.Active;
    public string? PreparedXpanMode { get; set; }
    /// <summary>
    /// Falls back to the release's default feature list when no card has been prepared in this
    /// session.
    /// </summary>
    public string FeatureSummary => string.Join(", ", (PreparedFeatures ?? ReleaseSelection.Features).Select(f => ReleaseSelection.DisplayName(f, PreparedXpanMode)));
    public bool WizardPresented { get => wizardPresented; set { wizardPresented = value; Notify(); } }
    public bool CardNeedsTransfer { get => cardNeedsTransfer; set { cardNeedsTransfer = value; Notify(); } }
    public bool LauncherConfirmed { get => launcherConfirmed; set { launcherConfirmed = value; Notify(); } }
    public InstallationMode Mode { get => mode; private set { mode = value; Notify(); } }
    /// <summary>
    /// Mode as it was when the job started. CheckCamera and Install use it instead of Mode, so
    /// changing the selector mid-job has no effect.
    /// </summary>
    public InstallationMode RequestedMode { get; private set; }
    public bool BatteryConfirmed { get => batteryConfirmed; set { batteryConfirmed = value; Notify(); } }
    public bool SleepOffConfirmed { get => sleepOffConfirmed; set { sleepOffConfirmed = value; Notify(); } }
    public CameraOperation Operation { get => operation; private set { operation = value; Notify(); } }
    public bool UninstallBatteryConfirmed { get => uninstallBatteryConfirmed; set { uninstallBatteryConfirmed = value; Notify(); } }
    public bool UninstallSleepOffConfirmed { get => uninstallSleepOffConfirmed; set { uninstallSleepOffConfirmed = value; Notify(); } }
    public bool UninstallCardOutConfirmed { get => uninstallCardOutConfirmed; set { uninstallCardOutConfirmed = value; Notify(); } }
    public int? FoundState { get => foundState; private set { foundState = value; Notify(); } }
    public string? FoundDescription => FoundState is { } found ? PersistentState.Describe(found) : null;

    /// <summary>Kept across a restart until the camera has reset itself.</summary>
    public bool KeepPowered { get => keepPowered; private set { keepPowered = value; Notify(); } }
    private const string KeepPoweredKey = "magicLumix.keepCameraPowered";

    /// <summary>Persisted: the cable and battery cannot be touched while the app window is closed, so the setting has to survive it.</summary>
    private void SetKeepPowered(bool value) { KeepPowered = value; preferences.Set(KeepPoweredKey, value); }
    /// <summary>
    /// Captured from KeepPowered when OpenUninstall runs and not changed anywhere else here.
    /// </summary>
    public bool ReadAfterStop { get; private set; }
    /// <summary>
    /// True from a successful ConfirmUninstall(dryRun: true) until RunUninstall finishes or the job
    /// stops.
    /// </summary>
    public bool DryRun { get; private set; }
    /// <summary>
    /// Lets ContinueAfterDryRun run, and keeps ConfirmUninstall from starting again, until it is
    /// consumed.
    /// </summary>
    public bool DryRunPassed { get; private set; }
    /// <summary>
    /// Set by ContinueAfterDryRun. While it is set, Refresh leaves a console with the tester's
    /// serial alone and CameraWaitStatus asks the user to leave the camera on.
    /// </summary>
    public bool Continuing { get; private set; }
    /// <summary>
    /// Set by DeferVerification. Cleared when a new verification wait begins or uninstall is
    /// opened.
    /// </summary>
    public bool VerificationDeferred { get; private set; }

    /// <summary>The overdue wait is the console Magic Lumix was waiting for after a write, and it has never answered.
    /// Deferring the check is then the cure: the camera already checked the whole file itself.</summary>
    public bool VerifyFallbackOffered { get => verifyFallbackOffered; private set { verifyFallbackOffered = value; Notify(); } }

    /// <summary>Offering the skip means saying the camera has to be switched off and on by hand. A little longer than
    /// the install cycle's own longest observed wait on a camera that does answer, so a slow-but-working read-back
    /// is not mistaken for a stuck one.</summary>
    public static readonly TimeSpan VerifyFallbackDelay = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Refused while ReleaseSelection.Tester is set and during any tester run, and only opened from
    /// resting phases or Recovery.
    /// </summary>
    public bool CanOpenUninstall => LegalDisclaimerAccepted && !Busy && !activationRequested && service != null
                                  && !ReleaseSelection.Tester && !TesterActive
                                  && Phase is ActivationPhase.Connect or ActivationPhase.Recovery or ActivationPhase.Active or ActivationPhase.Removed or ActivationPhase.Found;

    /// <summary>Until the camera's final read-back has answered, a new install or uninstall might interleave with the
    /// fix for that earlier outcome - the same reason the tester keeps camera-ahoy alone.</summary>
    public bool MustFinishVerification => Phase is ActivationPhase.VerifyReconnect or ActivationPhase.VerifyingStorage;
    /// <summary>
    /// The installation mode can only change before a job starts, from Connect or Active.
    /// </summary>
    public bool CanChooseMode => !Busy && !activationRequested && Phase is ActivationPhase.Connect or ActivationPhase.Active;
    public bool StandardModeUnlocked => Licensing.StandardModeAllowed;
    public const string StandardModeLocked = "Pro mode installation needs a Pro licence key. Activate it in Activate pro while online, or use Super safe mode.";
    public void ChooseMode(InstallationMode value)
    {
        // A Standard choice without a licence is ignored. Any accepted change clears both Pro
        // confirmations, so they have to be ticked again for the new mode.
        if (!CanChooseMode || (value == InstallationMode.Standard && !StandardModeUnlocked)) return;
        Mode = value;
        BatteryConfirmed = false;
        SleepOffConfirmed = false;
    }

    /// <summary>Shows a demo what Pro mode looks like with the controls greyed out. A live run always chooses for itself.</summary>
    public void PreviewStandardMode()
    {
        // Sets RequestedMode as well, so views that read it show the Pro layout. StartInstall
        // overwrites both from the live choice.
        if (activationRequested || Busy || ReleaseSelection.Tester) return;
        Mode = InstallationMode.Standard;
        RequestedMode = InstallationMode.Standard;
    }
    public bool LegalDisclaimerAccepted { get => legalDisclaimerAccepted; private set { legalDisclaimerAccepted = value; Notify(); } }

    /// <summary>The camera chosen by Start's scan and committed to for the rest of this run.</summary>
    public string? ChosenSerial { get; private set; }

    /// <summary>
    /// An injected session is used as is, without observing the console feed. With createService
    /// false and no session, the store runs with service null. Licensing only creates its own
    /// service when this store is creating one.
    /// </summary>
    public ActivationStore(ICameraSession? service = null, Preferences? preferences = null, bool createService = true)
    {
        this.preferences = preferences ?? Preferences.Standard;
        Licensing = new LicensingStore(this.preferences, createService && service == null);
        // Licensing changes are forwarded as this store's notification, so CardIsReady and
        // StandardModeUnlocked are reevaluated.
        Licensing.Changed += Notify;
        LegalDisclaimerAccepted = this.preferences.Bool("magicLumix.legalDisclaimerAccepted");
        // Restores a keep-powered hold saved before the app was closed.
        KeepPowered = this.preferences.Bool(KeepPoweredKey);
        if (service != null) { this.service = service; return; }
        if (!createService) return;
        // Console text is handed to AppendConsole through Post.
        ConsoleFeed.Shared.Observe(text => Post(() => AppendConsole(text)));
        // A failing session constructor leaves service null and shows its message as Error.
        try { this.service = new CameraService(); }
        catch (Exception exception) { Error = exception.Message; }
    }

    /// <summary>The one camera allowed for the current job.</summary>
    public CameraDevice? Device => Devices.Count == 1 ? Devices[0] : null;

    /// <summary>What the call to action is for, in one line.</summary>
    public string ConnectionTitle
    {
        // Example: one service-mode device with a known link shows "S9 in service mode · " plus
        // the link label; two devices show "Connect one camera".
        get
        {
            var device = Device;
            if (device == null) return Devices.Count == 0 ? "No camera connected" : "Connect one camera";
            if (device.NeedsDriver) return "S9 in service mode · USB driver needed";
            var state = device.IsConsole ? "USB console connected" : device.IsService ? "S9 in service mode" : "S9 connected";
            return device.Link is { } link ? state + " · " + USBLinkText.Label(link) : state;
        }
    }
    public string CameraWaitStatus
    {
        get
        {
            // Cases are checked in order (driver, then the keep-powered wording, then the normal
            // wording), and the first match wins.
            if (Device is { NeedsDriver: true }) return DriverSetupRunning
                    ? "Setting up the USB driver…"
                    : DriverNeeded;
            if (KeepPowered)
            {
                var current = Device;
                if (current == null) return Devices.Count == 0 ? "Waiting for the camera via USB. Keep it powered." : "Connect only this S9.";
                // Before the app has released the console the user is told it is working on it;
                // afterwards only to keep the camera powered, since CameraWaitReplug then asks for
                // the replug.
                if (current.IsConsole) return consoleReleased ? "Keep the camera powered." : "The camera shows its USB console. Keep it powered; the app is putting it back to factory USB.";
                if (!current.IsService) return "S9 detected, but not in service mode. Keep it powered and send TORBETO the session report.";
                return "Reading the camera…";
            }
            var device = Device;
            if (device == null) return Devices.Count == 0 ? "Waiting for camera via USB…" : "Connect one S9 to continue.";
            if (device.IsConsole)
            {
                // After a dry run or a tester release the console only needs a replug. A console
                // the tester left behind is being put back by Refresh, and any other console needs
                // a full restart.
                if (Continuing || TesterConsoleReleased) return "Leave the camera on.";
                if (device.Serial == TesterLeftConsoleSerial)
                    return !consoleReleased
                        ? "The camera shows its HJ console from the Camera Tester. The app is putting it back to service mode."
                        : "The camera's USB console did not answer. Leave the camera on.";
                return "Disconnect USB and remove the battery, then restart in service mode.";
            }
            return device.IsService ? "Checking camera…" : "S9 detected. Restart in service mode, then reconnect USB.";
        }
    }
    /// <summary>
    /// True when an attached console only needs unplugging. With KeepPowered, that is once this app
    /// released it; otherwise it is after Continuing, after a tester release, or after the tester's
    /// own console was released.
    /// </summary>
    public bool CameraWaitReplug => Device is { IsConsole: true } device
        && (KeepPowered ? consoleReleased : Continuing || TesterConsoleReleased || (device.Serial == TesterLeftConsoleSerial && consoleReleased));

    /// <summary>The wait after a write is a replug, whichever wait it is: install, restore, read-back of either.</summary>
    public bool ReplugNeeded => Phase is ActivationPhase.Reconnect or ActivationPhase.VerifyReconnect;
    /// <summary>
    /// False when the app is handling the camera itself: a service-mode device, a running driver
    /// setup, or a console the app is about to release. Example: KeepPowered with an unreleased
    /// console gives false; the same console after release gives true.
    /// </summary>
    public bool CameraWaitNeedsAction
    {
        get
        {
            var device = Device;
            if (device == null) return Devices.Count > 0;
            if (device.NeedsDriver) return !DriverSetupRunning;
            if (device.IsService) return false;
            return !((KeepPowered && device.IsConsole && !consoleReleased)
                     || (!KeepPowered && device.IsConsole && device.Serial == TesterLeftConsoleSerial && !consoleReleased));
        }
    }

    /// <summary>True while the app is setting up Windows' driver for an ICLink service-mode camera (elevation running).</summary>
    public bool DriverSetupRunning { get => driverSetupRunning; private set { driverSetupRunning = value; Notify(); } }

    /// <summary>The Communication page's one action for a camera Windows cannot talk to: let Windows do it, because Windows already knows how.</summary>
    public bool CanSetupDriver => !Busy && !DriverSetupRunning && Device is { NeedsDriver: true } && RunDriverSetup != null;

    /// <summary>
    /// Runs the host's driver setup for the attached device's instance id, then rescans so the
    /// newly bound device is seen.
    /// </summary>
    public async Task SetupDriver()
    {
        if (!CanSetupDriver || Device is not { } device || RunDriverSetup == null) return;
        DriverSetupRunning = true;
        Error = null;
        Log("Setting up Windows' own WinUSB driver for the S9's service mode…");
        try
        {
            // A null result means success; a returned string is the failure and is shown as Error.
            var failure = await RunDriverSetup(device.InstanceId);
            if (failure != null) { Error = failure; Log("USB driver setup stopped: " + failure); }
            else Log("USB driver set up. The app can now talk to the S9 in service mode.");
        }
        catch (Exception cause) { Error = cause.Message; Log("USB driver setup stopped: " + cause.Message); }
        // Cleared before the delay and rescan, so the status wording stops saying setup is
        // running.
        DriverSetupRunning = false;
        // The device is re-enumerated under the driver just set up; give Windows a moment to bind the new function.
        await Task.Delay(1500);
        // Refresh picks up the re-enumerated device. It does nothing if a step is Busy or a scan
        // is already running.
        await Refresh();
    }
    public string PrimaryTitle => ReadingFirst ? "Read firmware" : PhaseTitle;
    /// <summary>
    /// While the camera must stay powered, the primary button reads the firmware through
    /// OpenUninstall instead of starting an install.
    /// </summary>
    private bool ReadingFirst => KeepPowered && !activationRequested && Phase is ActivationPhase.Connect or ActivationPhase.Removed or ActivationPhase.Active or ActivationPhase.Found;
    private string PhaseTitle => Phase switch
    {
        ActivationPhase.Connect or ActivationPhase.WaitingForCamera => "Start install",
        ActivationPhase.Checking => "Checking camera…",
        ActivationPhase.NeedsCard => "Copy features to card",
        ActivationPhase.Reconnect => "Continue setup",
        ActivationPhase.Installing => "Installing…",
        ActivationPhase.VerifyReconnect => "Continue verification",
        ActivationPhase.VerifyingStorage => "Verifying firmware…",
        ActivationPhase.Recovery => "Open session report",
        _ => "Start install",
    };

    /// <summary>The camera a refused install check found already modified. Cleared once its firmware reads as stock again.</summary>
    public string? ModifiedCameraSerial { get; private set; }

    /// <summary>True while the one known modified camera is attached, so a new install cannot be started on it.</summary>
    public bool StartBlockedByModification => !ReadingFirst && !activationRequested
        && Phase is ActivationPhase.Connect or ActivationPhase.Removed or ActivationPhase.Active or ActivationPhase.Found
        && ModifiedCameraSerial != null && Device?.Serial == ModifiedCameraSerial;
    /// <summary>
    /// In Recovery the button opens the session report, so it needs SessionURL; in the working
    /// phases it stays disabled.
    /// </summary>
    public bool PrimaryEnabled => LegalDisclaimerAccepted && !Busy && service != null && !StartBlockedByModification
        && !TesterActive
        && Phase switch { ActivationPhase.Recovery => SessionURL != null, ActivationPhase.Checking or ActivationPhase.Installing or ActivationPhase.VerifyingStorage => false, _ => true };
    public void AcceptLegalDisclaimer()
    {
        // Stored in preferences so the constructor reads it back on the next start.
        preferences.Set("magicLumix.legalDisclaimerAccepted", true);
        LegalDisclaimerAccepted = true;
    }

    /// <summary>
    /// Each call performs at most one step, chosen in this order: tester console test, console
    /// release, read or check in service mode, install or uninstall on the console, then
    /// verification. Example: an install in Reconnect with the chosen serial attached as a console
    /// runs Install and returns. Exceptions end up as Error.
    /// </summary>
    public async Task Refresh()
    {
        // Does not scan while a camera step is running, so a poll never starts a second step on
        // top of it.
        if (Busy || Scanning || service == null) return;
        Scanning = true;
        try
        {
            Devices = await service.Scan();
            // The skip offer appears once a wait after a write has lasted VerifyFallbackDelay.
            // Example: a wait that started 46 s ago is offered; one that started 30 s ago is not
            // yet offered.
            if (Phase == ActivationPhase.VerifyReconnect && verifyWaitStarted is { } started
                && DateTime.UtcNow - started >= VerifyFallbackDelay)
                VerifyFallbackOffered = true;
            // The release flags only describe an attached console. As soon as something other than
            // a console, or nothing, is attached they are cleared, so the next console is handled
            // afresh.
            if (Device?.IsConsole != true)
            {
                consoleReleased = false;
                TesterConsoleReleased = false;
            }
            var device = Device;
            // A device without its driver cannot be talked to, so nothing else is tried until
            // SetupDriver has run.
            if (device is { NeedsDriver: true }) return;
            if (TesterPhase == TesterPhase.Armed && device is { IsConsole: true } && device.Serial == TesterSerial)
            {
                await RunConsoleTest(device);
                return;
            }
            // A console met while waiting for a service-mode camera is put back first. With
            // KeepPowered this only happens for an uninstall; otherwise only for the tester's
            // console, and not while continuing after a dry run.
            if (activationRequested && Phase == ActivationPhase.WaitingForCamera && device is { IsConsole: true } && !consoleReleased
                && (KeepPowered ? Operation == CameraOperation.Uninstall : device.Serial == TesterLeftConsoleSerial && !Continuing))
            {
                await ReleaseConsole(device);
                return;
            }
            // Only the model string "DC-S9" in service mode starts a read or a check; any other
            // device is only shown.
            if (activationRequested && Phase == ActivationPhase.WaitingForCamera && device is { Model: "DC-S9", IsService: true })
            {
                if (Operation == CameraOperation.Uninstall) await ReadFirmware(device);
                else await CheckCamera(device);
                return;
            }
            // Only the camera chosen at check time is accepted after the replug, so a different
            // camera plugged in meanwhile is ignored.
            if (activationRequested && Phase == ActivationPhase.Reconnect && device is { IsConsole: true } && device.Serial == ChosenSerial)
            {
                if (Operation == CameraOperation.Uninstall) await RunUninstall(device);
                else await Install(device);
                return;
            }
            if (activationRequested && Phase == ActivationPhase.VerifyReconnect && device is { IsService: true } && device.Serial == ChosenSerial)
            {
                if (Operation == CameraOperation.Uninstall) await VerifyUninstall(device);
                else await VerifyStandard(device);
            }
        }
        catch (Exception failure) { Error = failure.Message; }
        finally { Scanning = false; }
    }

    /// <summary>
    /// Every message becomes the Status line and an entry in Events, prefixed with the current
    /// culture's long time format.
    /// </summary>
    private void Log(string message)
    {
        Status = message;
        Events.Add(DateTime.Now.ToString("T") + "  " + message);
        Notify();
    }

    /// <summary>
    /// Handed to the session so its progress messages are logged through Post.
    /// </summary>
    private Action<string> Progress => message => Post(() => Log(message));

    /// <summary>
    /// One button with several meanings, checked in order: session report in Recovery, firmware
    /// read when ReadingFirst, card preparation in NeedsCard, otherwise the install wizard.
    /// </summary>
    public void PrimaryAction()
    {
        if (!PrimaryEnabled) return;
        if (Phase == ActivationPhase.Recovery) { ShowReport(); return; }
        if (ReadingFirst) { OpenUninstall(); return; }
        if (Phase == ActivationPhase.NeedsCard) { PrepareCard(); return; }
        // From a resting phase the button always means install. Removed and Found return to
        // Connect first, so that StartInstall accepts the phase.
        if (!activationRequested && Phase is ActivationPhase.Connect or ActivationPhase.Active or ActivationPhase.Removed or ActivationPhase.Found)
        {
            Operation = CameraOperation.Install;
            if (Phase is ActivationPhase.Removed or ActivationPhase.Found) Phase = ActivationPhase.Connect;
        }
        WizardPresented = true;
        // StartInstall is not awaited: the wizard opens at once and the install reports back
        // through state.
        if (Operation == CameraOperation.Install && Phase is ActivationPhase.Connect or ActivationPhase.Active) _ = StartInstall();
    }

    public async Task StartInstall()
    {
        if (!(LegalDisclaimerAccepted && !Busy && !KeepPowered && Operation == CameraOperation.Install
              && Phase is ActivationPhase.Connect or ActivationPhase.Active)
            || service == null || StartBlockedByModification) return;
        // Standard without a licence falls back to SuperSafe and stops, so the user sees the
        // switch before starting again.
        if (Mode == InstallationMode.Standard && !StandardModeUnlocked)
        {
            Mode = InstallationMode.SuperSafe;
            BatteryConfirmed = false;
            SleepOffConfirmed = false;
            Error = StandardModeLocked;
            return;
        }
        if (Mode == InstallationMode.Standard && !BatteryConfirmed)
        {
            Error = "Confirm that the battery is at least 50% charged before starting Pro mode.";
            return;
        }
        if (Mode == InstallationMode.Standard && !SleepOffConfirmed)
        {
            Error = "Confirm that the camera's Sleep Mode is off before starting Pro mode.";
            return;
        }
        // The mode and the battery answer are fixed here for the whole job.
        RequestedMode = Mode;
        requestedBatteryConfirmation = BatteryConfirmed;
        Error = null;
        activationRequested = true;
        // CheckCamera sets the serial from the first single camera found in service mode.
        ChosenSerial = null;
        ConsoleLines = [];
        LauncherConfirmed = false;
        Phase = ActivationPhase.WaitingForCamera;
        CardNeedsTransfer = false;
        WizardPresented = true;
        Log("Waiting for camera via USB…");
        // Refresh may start CheckCamera right away if the camera is already attached in service
        // mode.
        await Refresh();
    }

    private async Task CheckCamera(CameraDevice device)
    {
        if (Busy || !activationRequested || Operation != CameraOperation.Install || Phase != ActivationPhase.WaitingForCamera
            || service == null || device.Model != "DC-S9" || !device.IsService) return;
        Busy = true;
        Error = null;
        Phase = ActivationPhase.Checking;
        ChosenSerial = device.Serial;
        Log("Checking camera…");
        try
        {
            // If Inspect throws, EnableConsole is never reached, so a camera that fails the
            // inspection is not switched to its console.
            await service.Inspect(device, Progress);
            Log("Enabling USB console…");
            await service.EnableConsole(device, RequestedMode, requestedBatteryConfirmation, Progress);
            Phase = ActivationPhase.Reconnect;
            Log("Leave the camera on. Unplug the USB cable, then reconnect it after 2 seconds.");
        }
        catch (Exception failure)
        {
            // Only this exact refusal marks the camera as modified. That blocks a new install on
            // it until a firmware read finds state 0 or an uninstall completes.
            if ((failure as CameraError)?.Message == CameraService.ExistingModification)
                ModifiedCameraSerial = device.Serial;
            StopWithError(failure);
        }
        SessionURL = await service.SessionFolder();
        Busy = false;
    }

    private async Task Install(CameraDevice device)
    {
        if (Busy || !activationRequested || Operation != CameraOperation.Install || Phase != ActivationPhase.Reconnect
            || device.Serial != ChosenSerial || !device.IsConsole || service == null) return;
        Busy = true;
        Phase = ActivationPhase.Installing;
        Log("Installing " + InstallationModeText.Title(RequestedMode) + " and running SD test…");
        try
        {
            await service.Activate(device, RequestedMode, Progress);
            // Standard mode needs a second replug for the read-back verification; SuperSafe ends
            // the job here in Active.
            if (RequestedMode == InstallationMode.Standard)
            {
                Phase = ActivationPhase.VerifyReconnect;
                // Starts the fallback timer that Refresh uses to offer skipping the read-back.
                AwaitVerification();
                Log("Keep the camera on. Unplug USB, then reconnect it after 2 seconds for final firmware verification.");
            }
            else
            {
                Phase = ActivationPhase.Active;
                activationRequested = false;
                Log("Super safe mode installed. Restart normally, then press Q.");
            }
        }
        catch (Exception failure) { StopWithError(failure); }
        SessionURL = await service.SessionFolder();
        Busy = false;
    }

    private async Task VerifyStandard(CameraDevice device)
    {
        if (Busy || Phase != ActivationPhase.VerifyReconnect || !activationRequested || Operation != CameraOperation.Install
            || device.Serial != ChosenSerial || !device.IsService || service == null) return;
        Busy = true;
        Phase = ActivationPhase.VerifyingStorage;
        try
        {
            await service.VerifyStandardInstallation(device, Progress);
            Phase = ActivationPhase.Active;
            activationRequested = false;
            BatteryConfirmed = false;
            SleepOffConfirmed = false;
            // A verified install no longer needs the camera kept powered, so the persisted flag is
            // cleared.
            SetKeepPowered(false);
            Log("Pro mode installed and verified. Follow the restart instructions, then press Q.");
        }
        catch (Exception failure) { StopWithError(failure); }
        SessionURL = await service.SessionFolder();
        Busy = false;
    }

    /// <summary>
    /// Opens the uninstall wizard in Connect and resets every per-run flag and confirmation; the
    /// camera is not touched until StartFirmwareRead.
    /// </summary>
    public void OpenUninstall()
    {
        if (!CanOpenUninstall) return;
        // From Recovery, KeepPowered is set first, so the wizard opens as a firmware read for a
        // camera that must stay on.
        if (Phase == ActivationPhase.Recovery) SetKeepPowered(true);
        ReadAfterStop = KeepPowered;
        Operation = CameraOperation.Uninstall;
        Phase = ActivationPhase.Connect;
        Error = null;
        ChosenSerial = null;
        DryRun = false;
        DryRunPassed = false;
        Continuing = false;
        UninstallBatteryConfirmed = false;
        UninstallSleepOffConfirmed = false;
        UninstallCardOutConfirmed = false;
        FoundState = null;
        VerificationDeferred = false;
        CardNeedsTransfer = false;
        WizardPresented = true;
        Log(KeepPowered
            ? "Read firmware: keep the camera powered, unplug USB, wait 2 seconds and reconnect it."
            : "Uninstall Pro mode: take the SD card out and start the camera in service mode after a battery-out start.");
    }

    /// <summary>
    /// Starts waiting for the camera in service mode; Refresh then calls ReadFirmware with it.
    /// </summary>
    public async Task StartFirmwareRead()
    {
        if (!LegalDisclaimerAccepted || Busy || Operation != CameraOperation.Uninstall || Phase != ActivationPhase.Connect || service == null) return;
        Error = null;
        activationRequested = true;
        ChosenSerial = null;
        FoundState = null;
        ConsoleLines = [];
        Phase = ActivationPhase.WaitingForCamera;
        WizardPresented = true;
        Log("Waiting for camera via USB…");
        await Refresh();
    }

    private async Task ReadFirmware(CameraDevice device)
    {
        if (Busy || !activationRequested || Operation != CameraOperation.Uninstall || Phase != ActivationPhase.WaitingForCamera
            || service == null || device.Model != "DC-S9" || !device.IsService) return;
        Busy = true;
        Error = null;
        Phase = ActivationPhase.Checking;
        ChosenSerial = device.Serial;
        Log("Reading the firmware in the camera…");
        try
        {
            var state = await service.ReadFirmwareState(device, Progress);
            FoundState = state;
            activationRequested = false;
            // Found ends this job: activationRequested is cleared, and the next step waits for the
            // user's confirmation.
            Phase = ActivationPhase.Found;
            if (state == 0 && ModifiedCameraSerial == device.Serial) ModifiedCameraSerial = null;
            // Keeps the camera powered when HasBooted is false for the state read, and lifts the
            // hold otherwise.
            SetKeepPowered(!PersistentState.HasBooted(state));
            Log("Firmware in the camera: " + PersistentState.Describe(state) + ".");
        }
        catch (Exception failure) { StopWithError(failure); }
        SessionURL = await service.SessionFolder();
        Busy = false;
    }

    /// <summary>
    /// consoleReleased is set before the call, so even a failed release is not retried by the next
    /// Refresh; the user is told to replug instead.
    /// </summary>
    private async Task ReleaseConsole(CameraDevice device)
    {
        if (Busy || service == null) return;
        Busy = true;
        Error = null;
        consoleReleased = true;
        Log(KeepPowered ? "Putting the camera back to factory USB…" : "Putting the camera back to service mode…");
        try
        {
            await service.ReleaseConsole(device, Progress);
            // When the released console was the tester's, the tester's own flags are updated so
            // its hint and the status wording agree.
            if (device.Serial == TesterLeftConsoleSerial)
            {
                TesterLeftConsoleSerial = null;
                TesterConsoleReleased = true;
            }
            Log(KeepPowered
                ? "Keep the camera powered. Unplug USB, wait 2 seconds and reconnect it."
                : "Unplug USB, wait 2 seconds and reconnect it for service mode.");
        }
        catch (Exception failure)
        {
            Error = failure.Message;
            Log(KeepPowered
                ? "The camera's USB console did not answer. Keep the camera powered, unplug USB, wait 2 seconds and reconnect it."
                : "The camera's USB console did not answer. Unplug USB, wait 2 seconds and reconnect it.");
        }
        SessionURL = await service.SessionFolder();
        Busy = false;
    }

    /// <summary>
    /// After a passed dry run, starts a new firmware read with Continuing set. All uninstall
    /// confirmations have to be given again.
    /// </summary>
    public async Task ContinueAfterDryRun()
    {
        if (Busy || Operation != CameraOperation.Uninstall || Phase != ActivationPhase.Found || !DryRunPassed) return;
        DryRunPassed = false;
        Continuing = true;
        Phase = ActivationPhase.Connect;
        UninstallBatteryConfirmed = false;
        UninstallSleepOffConfirmed = false;
        UninstallCardOutConfirmed = false;
        await StartFirmwareRead();
    }

    public async Task ConfirmUninstall(bool dryRun = false)
    {
        // Needs a found state of at least 1 and no dry run already passed. The Sleep Mode
        // confirmation is not required while KeepPowered.
        if (!LegalDisclaimerAccepted || Busy || Operation != CameraOperation.Uninstall || Phase != ActivationPhase.Found
            || DryRunPassed || FoundState is not >= 1 || service == null) return;
        if (!UninstallBatteryConfirmed)
        {
            Error = "Confirm that the battery is at least 50% charged before uninstalling Pro mode.";
            return;
        }
        if (!UninstallCardOutConfirmed)
        {
            Error = "Confirm that there is no SD card in the camera before uninstalling Pro mode.";
            return;
        }
        if (!UninstallSleepOffConfirmed && !KeepPowered)
        {
            Error = "Confirm that the camera's Sleep Mode is off before uninstalling Pro mode.";
            return;
        }
        // The camera has to be the one just read (same serial), in service mode and the only one
        // attached.
        if (Device is not { IsService: true } device || device.Serial != ChosenSerial)
        {
            Error = "Keep the camera that was read connected and powered, with no other camera attached.";
            return;
        }
        Busy = true;
        Error = null;
        Phase = ActivationPhase.Checking;
        Log("Enabling USB console…");
        try
        {
            await service.EnableUninstallConsole(device, true, dryRun, Progress);
            // DryRun is only set after the console was enabled, so a failure never leaves a dry
            // run pending.
            DryRun = dryRun;
            activationRequested = true;
            Phase = ActivationPhase.Reconnect;
            Log("Leave the camera on. Unplug the USB cable, then reconnect it after 2 seconds.");
        }
        catch (Exception failure) { StopWithError(failure); }
        SessionURL = await service.SessionFolder();
        Busy = false;
    }

    private async Task RunUninstall(CameraDevice device)
    {
        if (Busy || !activationRequested || Operation != CameraOperation.Uninstall || Phase != ActivationPhase.Reconnect
            || device.Serial != ChosenSerial || !device.IsConsole || service == null) return;
        Busy = true;
        Phase = ActivationPhase.Installing;
        Log(DryRun ? "Dry run: checking the camera without writing its firmware…" : "Uninstalling Pro mode…");
        try
        {
            await service.Uninstall(device, Progress);
            // A dry run returns to Found with DryRunPassed, ready for ContinueAfterDryRun. A real
            // uninstall waits for the read-back replug.
            if (DryRun)
            {
                DryRun = false;
                DryRunPassed = true;
                activationRequested = false;
                ChosenSerial = null;
                UninstallBatteryConfirmed = false;
                UninstallSleepOffConfirmed = false;
                UninstallCardOutConfirmed = false;
                Phase = ActivationPhase.Found;
                Log("Dry run passed. Nothing was written to the firmware.");
            }
            else
            {
                Phase = ActivationPhase.VerifyReconnect;
                AwaitVerification();
                Log("Keep the camera on. Unplug USB, then reconnect it after 2 seconds for the final firmware check.");
            }
        }
        catch (Exception failure) { StopWithError(failure); }
        SessionURL = await service.SessionFolder();
        Busy = false;
    }

    private async Task VerifyUninstall(CameraDevice device)
    {
        if (Busy || Phase != ActivationPhase.VerifyReconnect || !activationRequested || Operation != CameraOperation.Uninstall
            || device.Serial != ChosenSerial || !device.IsService || service == null) return;
        Busy = true;
        Phase = ActivationPhase.VerifyingStorage;
        try
        {
            await service.VerifyUninstall(device, Progress);
            Phase = ActivationPhase.Removed;
            activationRequested = false;
            UninstallBatteryConfirmed = false;
            UninstallSleepOffConfirmed = false;
            UninstallCardOutConfirmed = false;
            // A verified uninstall clears the modified mark, so a new install on this camera is no
            // longer blocked.
            ModifiedCameraSerial = null;
            SetKeepPowered(false);
            Log("Pro mode uninstalled. The original firmware was read back and verified. Switch off and remove the battery for 30 seconds.");
        }
        catch (Exception failure) { StopWithError(failure); }
        SessionURL = await service.SessionFolder();
        Busy = false;
    }

    /// <summary>
    /// Starts the fallback timer for every wait after a write, and withdraws an earlier offer or
    /// deferral.
    /// </summary>
    private void AwaitVerification()
    {
        verifyWaitStarted = DateTime.UtcNow;
        VerifyFallbackOffered = false;
        VerificationDeferred = false;
    }

    public void VerifyWaitBegan(DateTime date)
    {
        // Lets the host restart the timer from its own moment. Refresh compares it with
        // DateTime.UtcNow, so the date is expected in UTC, and it is ignored outside
        // VerifyReconnect.
        if (Phase == ActivationPhase.VerifyReconnect) verifyWaitStarted = date;
    }

    public async Task DeferVerification()
    {
        // Only possible once the fallback has been offered. The session is told before any state
        // changes, so if that call throws, the wait stays as it was.
        if (Phase != ActivationPhase.VerifyReconnect || Busy || !VerifyFallbackOffered || service == null) return;
        await service.DeferVerification();
        VerificationDeferred = true;
        VerifyFallbackOffered = false;
        verifyWaitStarted = null;
        activationRequested = false;
        ChosenSerial = null;
        BatteryConfirmed = false;
        SleepOffConfirmed = false;
        UninstallBatteryConfirmed = false;
        UninstallSleepOffConfirmed = false;
        UninstallCardOutConfirmed = false;
        // An uninstall ends as Removed and drops the keep-powered hold and the modified mark; an
        // install ends as Active.
        if (Operation == CameraOperation.Uninstall)
        {
            Phase = ActivationPhase.Removed;
            SetKeepPowered(false);
            ModifiedCameraSerial = null;
            Log("Pro mode uninstalled; the camera verified the original firmware itself. The USB read-back was put off until after a restart.");
        }
        else
        {
            Phase = ActivationPhase.Active;
            Log("Pro mode installed; the camera verified the firmware itself. The USB read-back was skipped.");
        }
    }

    /// <summary>
    /// Common end for failed camera steps. Only a CameraError with RequiresRecovery goes to
    /// Recovery and keeps the camera powered; any other failure returns to Connect. Job state and
    /// every confirmation are cleared in both cases.
    /// </summary>
    private void StopWithError(Exception failure)
    {
        Error = failure.Message;
        Log("Stopped: " + failure.Message);
        var recovery = (failure as CameraError)?.RequiresRecovery ?? false;
        Phase = recovery ? ActivationPhase.Recovery : ActivationPhase.Connect;
        if (recovery) SetKeepPowered(true);
        ChosenSerial = null;
        activationRequested = false;
        BatteryConfirmed = false;
        SleepOffConfirmed = false;
        UninstallBatteryConfirmed = false;
        UninstallSleepOffConfirmed = false;
        UninstallCardOutConfirmed = false;
        DryRun = false;
        DryRunPassed = false;
        Continuing = false;
        verifyWaitStarted = null;
        VerifyFallbackOffered = false;
    }

    /// <summary>
    /// Does nothing while a step is Busy, because that step will set Phase itself when it finishes.
    /// </summary>
    public void CloseWizard()
    {
        if (Busy) return;
        // During the read-back replug, and during a kept-powered uninstall waiting on its console,
        // closing only hides the wizard and the job continues.
        if (Phase == ActivationPhase.VerifyReconnect) { WizardPresented = false; return; }
        if (Phase == ActivationPhase.Reconnect && Operation == CameraOperation.Uninstall && KeepPowered) { WizardPresented = false; return; }
        // Otherwise an open job is abandoned. The message asks for battery removal if it stopped
        // after the console had been enabled.
        if (activationRequested || Phase == ActivationPhase.WaitingForCamera)
        {
            var stoppedMidSetup = Phase == ActivationPhase.Reconnect;
            activationRequested = false;
            ChosenSerial = null;
            Phase = ActivationPhase.Connect;
            BatteryConfirmed = false;
            SleepOffConfirmed = false;
            Log(stoppedMidSetup ? "Setup stopped. Disconnect USB and remove the battery before restarting." : "Provide a formatted card and click start");
        }
        if (Phase is ActivationPhase.Removed or ActivationPhase.Found)
        {
            Phase = ActivationPhase.Connect;
            ChosenSerial = null;
        }
        // Recovery keeps its Operation; every other phase goes back to install.
        if (Phase != ActivationPhase.Recovery) Operation = CameraOperation.Install;
        UninstallBatteryConfirmed = false;
        UninstallSleepOffConfirmed = false;
        UninstallCardOutConfirmed = false;
        DryRun = false;
        DryRunPassed = false;
        Continuing = false;
        WizardPresented = false;
    }

    public void PrepareCard()
    {
        if (!LegalDisclaimerAccepted) return;
        // When card setup is not possible in the current phase, only the wizard is shown.
        // Otherwise any pending camera job is dropped and the card section opens.
        if (!CanConfigureCard) { WizardPresented = true; return; }
        activationRequested = false;
        ChosenSerial = null;
        Phase = ActivationPhase.Connect;
        WizardPresented = false;
        CardNeedsTransfer = false;
        Section = WorkspaceSection.Card;
    }

    public void ContinueToCameraSetup()
    {
        // Only moves on when the card was prepared for the current licence revision with no new
        // key pending.
        if (Busy || !CardIsReady) return;
        CardNeedsTransfer = false;
        WizardPresented = false;
        Section = WorkspaceSection.Activate;
    }

    public async Task ChooseCardDestination()
    {
        // PrepareCard runs first so a pending camera job is dropped before the picker opens.
        if (!LegalDisclaimerAccepted || !CanConfigureCard || !Licensing.CanPrepareCard || PickCardFolder == null) return;
        PrepareCard();
        Busy = true;
        string? root;
        try
        {
            root = await PickCardFolder("Select your SD card. Included: " + string.Join(", ", Licensing.CardFeatureLabels)
                                        + ". Replaced or removed feature files will be backed up on this PC.");
        }
        catch { root = null; }
        // A cancelled picker, or a picker that threw, returns null and leaves the card untouched.
        if (root == null) { Busy = false; return; }
        Error = null;
        CardEjected = null;
        CardStatus = "Preparing Magic Lumix features…";
        ProvisionedCard? bundle;
        // Building the bundle fails before anything is written, which is why the message says the
        // card is unchanged.
        try { bundle = await Licensing.Card(); }
        catch (Exception failure)
        {
            Error = failure.Message;
            CardStatus = "Card preparation stopped before anything was written. The SD card is unchanged.";
            Log(CardStatus);
            Busy = false;
            return;
        }
        try
        {
            // Prepare runs on a worker thread, so the view stays responsive while files are
            // written.
            var result = await Task.Run(() => CardPreparation.Prepare(root, bundle));
            CardResult = result;
            // Recording the revision ties CardIsReady to this preparation.
            PreparedAccessRevision = Licensing.AccessRevision;
            PreparedFeatures = bundle?.Features ?? ReleaseSelection.Features;
            PreparedXpanMode = bundle == null ? null : Licensing.XpanMode;
            // Example: a result file on E:\ gives "E:" as the volume name; when no root is found,
            // the picked folder is shown.
            var volume = Path.GetPathRoot(result.File)?.TrimEnd('\\') ?? root;
            CardStatus = $"Magic Lumix verified on {volume}. Included: {FeatureSummary}.";
            Log(CardStatus);
            var ejected = await Task.Run(async () =>
            {
                // Up to two eject attempts, 2 s apart. Ejecting is only tried on Windows, so
                // elsewhere the result is false.
                for (var attempt = 0; attempt < 2; attempt++)
                {
                    if (attempt > 0) await Task.Delay(2000);
                    if (OperatingSystem.IsWindows() && VolumeInfo.Eject(Path.GetPathRoot(result.File))) return true;
                }
                return false;
            });
            CardEjected = ejected;
            CardStatus += ejected ? " The card has been ejected." : " The card could not be ejected: eject it in File Explorer.";
            Log(ejected ? "SD card ejected." : "The SD card could not be ejected. Eject it in File Explorer before taking it out.");
            // The wizard reopens to tell the user to move the card into the camera.
            CardNeedsTransfer = true;
            WizardPresented = true;
            Phase = ActivationPhase.Connect;
            ChosenSerial = null;
            activationRequested = false;
        }
        catch (Exception failure)
        {
            Error = failure.Message;
            CardStatus = "Card preparation stopped.";
        }
        Busy = false;
    }

    public void ConfirmLauncher()
    {
        // Only counts in Active, after an install has ended.
        if (Phase != ActivationPhase.Active) return;
        LauncherConfirmed = true;
        Log("User confirmed: Q opens the Magic Lumix launcher.");
        var folder = SessionURL;
        if (folder == null) return;
        try
        {
            // Written as a sorted JSON record in the session folder with a UTC timestamp in
            // invariant culture. Write failures are ignored, so the confirmation still counts in
            // the view.
            var confirmation = new SortedDictionary<string, object>
            {
                ["launcherVisible"] = true,
                ["source"] = "user confirmation",
                ["date"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            };
            File.WriteAllBytes(Path.Combine(folder, "launcher-confirmation.json"), Json.Sorted(confirmation));
        }
        catch { }
    }

    public void ShowReport()
    {
        // Does nothing without a session folder or an OpenFolder hook.
        if (SessionURL is { } folder) OpenFolder?.Invoke(folder);
    }

    public void RevealCardBackup()
    {
        if (CardResult?.Backup is { } backup) RevealFile?.Invoke(backup);
    }

    /// <summary>
    /// Joins every logged event with "\n" and passes the text to the host's copy hook.
    /// </summary>
    public void CopySession() => CopyText?.Invoke(string.Join("\n", Events));

}
