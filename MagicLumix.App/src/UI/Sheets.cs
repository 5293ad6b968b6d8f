/*
 * Builds the Avalonia control trees for three sheets from the current state of an ActivationStore:
 * the legal disclaimer, the install or uninstall wizard, and the session report. Wizard assembles
 * a fixed header (title, mode line, rule, Heading), then picks InstallPages, UninstallPages or the
 * SD card transfer block from Operation and CardNeedsTransfer, and finally appends any error and a
 * close button. The builders read store properties at the moment they are called and return new
 * controls, so a later store change shows only after the sheet is built again. Buttons hand user
 * actions back to store methods and checkboxes write store flags directly; the disclaimer checkbox
 * is the only state kept in this class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MagicLumix.Core;
using MagicLumix.Core.Stores;

namespace MagicLumix.App.UI;

/// <summary>
/// Wraps one store for its whole lifetime; every page method reads and drives that same instance,
/// so the sheets always agree with each other.
/// </summary>
internal sealed class Sheets(ActivationStore store)
{
    private readonly ActivationStore _store = store;
    /// <summary>
    /// Disclaimer checkbox state, kept here rather than in the store, so it lasts across redraws of
    /// this instance only. It starts true, so the OK button is enabled before the box is touched.
    /// </summary>
    private bool acknowledged = true;

    /// <summary>
    /// The checkbox callback stores the value and then calls redraw, because the OK button's
    /// enabled flag is read from acknowledged only when this tree is built; without redraw the
    /// button would keep its old state. OK calls AcceptLegalDisclaimer on the store directly.
    /// </summary>
    public Control Disclaimer(Action redraw) => ControlFactory.Vertical(20,
        ControlFactory.Check("I have read and understood the legal disclaimer. I understand that this software mods my camera. I choose to proceed. My statutory rights remain unaffected.", acknowledged, v => { acknowledged = v; redraw(); }),
        ControlFactory.Link("Read the legal disclaimer on TORBETO", "https://www.torbeto.com/disclaimer-magic-lumix-beta-software/"),
        Right(ControlFactory.Button("OK", _store.AcceptLegalDisclaimer, acknowledged, bordered: false)));

    /// <summary>
    /// Mutates and returns the same control so it can be aligned inline inside a builder call.
    /// </summary>
    private static Control Right(Control control)
    {
        control.HorizontalAlignment = HorizontalAlignment.Right;
        return control;
    }

    /// <summary>
    /// Uninstall headings are checked first, so CardNeedsTransfer never affects the uninstall flow.
    /// </summary>
    private string Heading
    {
        get
        {
            // In uninstall, KeepPowered turns the idle-type phases into "READ FIRMWARE".
            // Found has three headings: a passed dry run, FoundState 0, or anything else,
            // including a null FoundState, which gives "FIRMWARE READ". Phases not listed, such as
            // Removed, fall to the last arm.
            if (_store.Operation == CameraOperation.Uninstall)
                return _store.Phase switch
                {
                    ActivationPhase.Connect or ActivationPhase.WaitingForCamera or ActivationPhase.NeedsCard or ActivationPhase.Active
                        => _store.KeepPowered ? "READ FIRMWARE" : "UNINSTALL PRO MODE",
                    ActivationPhase.Checking => "CHECKING CAMERA",
                    ActivationPhase.Found => _store.DryRunPassed ? "DRY RUN PASSED" : _store.FoundState == PersistentState.Original ? "ORIGINAL FIRMWARE" : "FIRMWARE READ",
                    ActivationPhase.Reconnect or ActivationPhase.VerifyReconnect => "RECONNECT USB",
                    ActivationPhase.Installing => _store.DryRun ? "DRY RUN" : "UNINSTALLING",
                    ActivationPhase.VerifyingStorage => "VERIFYING FIRMWARE",
                    ActivationPhase.Recovery => "KEEP CAMERA POWERED",
                    _ => "PRO MODE UNINSTALLED"
                };
            // During install, a pending card transfer overrides every phase heading.
            if (_store.CardNeedsTransfer) return "SD CARD READY";
            // Any install phase not listed, for example Found or Removed, falls through
            // to the last arm's text.
            return _store.Phase switch
            {
                ActivationPhase.Connect or ActivationPhase.WaitingForCamera => "Ready for camera",
                ActivationPhase.Checking => "CHECKING CAMERA",
                ActivationPhase.NeedsCard => "PREPARE SD CARD",
                ActivationPhase.Reconnect or ActivationPhase.VerifyReconnect => "RECONNECT USB",
                ActivationPhase.VerifyingStorage => "VERIFYING FIRMWARE",
                ActivationPhase.Recovery => "INSTALLATION STOPPED",
                ActivationPhase.Installing => "INSTALLING",
                ActivationPhase.Active => _store.LauncherConfirmed ? "MAGIC LUMIX READY" : "OPEN MAGIC LUMIX",
                _ => "PRO MODE UNINSTALLED"
            };
        }
    }

    /// <summary>
    /// Shorthand for body text with ControlFactory.Text's default size and colour.
    /// </summary>
    private static TextBlock T(string text) => ControlFactory.Text(text);

    /// <summary>
    /// Pink semibold warning, reused by both uninstall pages and Recovery so the wording
    /// stays identical.
    /// </summary>
    private Control KeepPoweredNote() => ControlFactory.Text(
        "Keep the camera powered. Do not switch it off and do not take the battery out.", 14, Palette.Pink, FontWeight.SemiBold);

    private Control CardOutNote() => ControlFactory.Text(
        "No SD card in the camera, and the battery out for 30 seconds before the camera is switched on. " +
        "With a Magic Lumix card in, or after only switching off and on, Magic Lumix is running and Pro mode cannot be uninstalled.",
        14, Palette.Pink, FontWeight.SemiBold);

    /// <summary>
    /// Yields the waiting area shown during WaitingForCamera: a warning line when the store says the user
    /// must act, otherwise a spinner with dim status text.
    /// </summary>
    private IEnumerable<Control> CameraWait()
    {
        if (_store.CameraWaitNeedsAction)
            yield return ControlFactory.Horizontal(12, ControlFactory.Text("⚠", 14, Palette.Pink), ControlFactory.Text(_store.CameraWaitStatus, 13, Palette.Pink, FontWeight.SemiBold));
        else
            yield return ControlFactory.Horizontal(12, ControlFactory.Spinner(), ControlFactory.Text(_store.CameraWaitStatus, 12, Palette.Dim));
        // The replug illustration appears only when the store asks for it, independent of the
        // status line above.
        if (_store.CameraWaitReplug) yield return ControlFactory.Replug();
        // The property pattern also covers a null Device, so no driver button appears until a
        // device is known and reports that it needs a driver.
        if (_store.Device is { NeedsDriver: true })
            yield return ControlFactory.Button(_store.DriverSetupRunning ? "Setting up…" : "Set up USB driver",
                () => _store.SetupDriver(), _store.CanSetupDriver, bordered: false);
    }

    /// <summary>
    /// Yields nothing unless the store offers the fallback. Both operations call DeferVerification;
    /// only the explanation and the button label differ between uninstall and install.
    /// </summary>
    private IEnumerable<Control> VerifyFallback()
    {
        if (!_store.VerifyFallbackOffered) yield break;
        yield return ControlFactory.Text(_store.Operation == CameraOperation.Uninstall
            ? "Camera not detected? The camera has already checked every byte of the restored firmware itself. " +
              "You can switch it off, remove the battery for 30 seconds, start it in service mode and choose Uninstall Pro mode again: " +
              "the app then reads the firmware and confirms it is the original."
            : "Camera not detected? The camera has already checked every byte of the installed firmware itself. " +
              "You can finish without the USB read-back.", 12, Palette.Dim);
        yield return ControlFactory.Button(_store.Operation == CameraOperation.Uninstall
            ? "Check after a restart instead"
            : "Finish without the USB read-back", () => _store.DeferVerification(), bordered: true);
    }

    /// <summary>
    /// Returns null when there is no session URL. Callers yield this as it is, so the page
    /// sequences, and the list handed to ControlFactory.Vertical, can hold null entries.
    /// </summary>
    private Control? Report() => _store.SessionURL == null
        ? null
        : ControlFactory.Button("Open session report", _store.ShowReport, bordered: true);

    /// <summary>
    /// Builds the whole wizard page top to bottom from the current store state; call it again to
    /// reflect changes.
    /// </summary>
    public Control Wizard()
    {
        // The product title is always the first entry, whatever the operation or phase.
        var pages = new List<Control>
        {
            ControlFactory.Text("Magic Lumix for S9 firmware 2.1", 12, Palette.Pink, FontWeight.Normal, true),
        };
        // Subtitle: uninstall has a fixed label; install shows the requested mode's title, except
        // while the card is waiting to be moved to the camera.
        if (_store.Operation == CameraOperation.Uninstall)
            pages.Add(ControlFactory.Text("Uninstall Pro mode", 13, Palette.Dim));
        else if (!_store.CardNeedsTransfer)
            pages.Add(ControlFactory.Text(_store.RequestedMode.Title(), 13, Palette.Dim));
        pages.Add(ControlFactory.Rule());
        // The heading computed by the Heading property, so it follows the same phase rules as the
        // page body below.
        pages.Add(new LauncherText(Heading));
        // The pre-install checklist shows only for an install in Standard mode while Connect. It tests
        // Mode, not RequestedMode, which the subtitle and the Active steps use.
        if (_store.Operation == CameraOperation.Install && _store.Mode == InstallationMode.Standard && _store.Phase == ActivationPhase.Connect)
        {
            pages.Add(ControlFactory.Check("Battery is at least 50% charged", _store.BatteryConfirmed, v => _store.BatteryConfirmed = v));
            pages.Add(ControlFactory.Check("Sleep Mode is off, so the camera cannot switch itself off (Setup menu, Economy)",
                _store.SleepOffConfirmed, v => _store.SleepOffConfirmed = v));
        }
        if (_store.Operation == CameraOperation.Uninstall)
            pages.AddRange(UninstallPages());
        else if (_store.CardNeedsTransfer)
        {
            // CardEjected is compared with true, so both false and null show the manual-eject
            // instructions in pink.
            pages.Add(_store.CardEjected == true
                ? T("The SD card has been ejected. Take it out and insert it into the S9.")
                : ControlFactory.Text("The app could not eject the SD card. Eject it in File Explorer (right-click the card under This PC and choose Eject), " +
                  "then take it out and insert it into the S9.", 14, Palette.Pink));
            pages.Add(T("Next, choose your installation mode and connect the camera in service mode."));
            // The only way out of the card-transfer block; the store decides what happens next.
            pages.Add(ControlFactory.Button("Continue to camera setup", _store.ContinueToCameraSetup, bordered: false));
        }
        else
            pages.AddRange(InstallPages());
        // The error is appended after the phase pages, so it appears below them in every phase and
        // operation.
        if (_store.Error is { } error)
        {
            pages.Add(ControlFactory.Text(error, 12, Palette.Pink, FontWeight.Normal, false, true));
            // ControlFactory decides from the message text whether a replug illustration should
            // accompany it.
            if (ControlFactory.AsksForReplug(error)) pages.Add(ControlFactory.Replug());
        }
        // Close button label by phase: WaitingForCamera gives "Cancel"; Reconnect gives "Hide"
        // for an uninstall with KeepPowered and "Stop setup" otherwise; Active or Removed
        // give "Done"; every other phase gives "Close". Each label calls CloseWizard, and the
        // button is disabled while the store is Busy.
        pages.Add(Right(ControlFactory.Button(_store.Phase == ActivationPhase.WaitingForCamera ? "Cancel"
            : _store.Phase == ActivationPhase.Reconnect
                ? _store.Operation == CameraOperation.Uninstall && _store.KeepPowered ? "Hide" : "Stop setup"
                : _store.Phase is ActivationPhase.Active or ActivationPhase.Removed
                    ? "Done" : "Close", _store.CloseWizard, !_store.Busy, bordered: true)));
        return ControlFactory.Vertical(24, [.. pages]);
    }

    /// <summary>
    /// Install body for each phase. Nothing follows the switch, so break and yield break end the
    /// sequence the same way.
    /// </summary>
    private IEnumerable<Control> InstallPages()
    {
        switch (_store.Phase)
        {
            // Connect and WaitingForCamera share the service-mode instructions. WaitingForCamera adds the camera
            // wait and, if the card is not ready yet, a card button; Connect shows Start install,
            // enabled by PrimaryEnabled.
            case ActivationPhase.Connect or ActivationPhase.WaitingForCamera:
                yield return T("First, enter service mode on your LUMIX. For the S9 hold Playback + AF-ON + Down (on d-pad) all at the same time, while flicking the power switch from off to on. It helps to put the camera face down (lens first) and use two hands (a left hand finger on down key). Use a battery with at least 40-50% charge remaining. For other LUMIX cameras service mode is activated as follows:");
                yield return ControlFactory.Link("Magic Lumix Service Mode Help", "https://www.torbeto.com/magic-lumix-service-mode-instructions/");
                if (_store.Phase == ActivationPhase.WaitingForCamera)
                {
                    foreach (var control in CameraWait()) yield return control;
                    if (!_store.CardIsReady)
                        yield return ControlFactory.Button("Copy features to card", _store.PrepareCard, bordered: false);
                }
                else
                    yield return ControlFactory.Button("Start install", _store.PrimaryAction, _store.PrimaryEnabled, bordered: false);
                yield break;
            // Progress view for the three working phases; the console view is added only once the
            // store holds at least one line.
            case ActivationPhase.Checking or ActivationPhase.Installing or ActivationPhase.VerifyingStorage:
                yield return ControlFactory.Horizontal(14, ControlFactory.Spinner(), T(_store.Status));
                if (_store.ConsoleLines.Count > 0)
                    yield return ControlFactory.Terminal(_store.ConsoleLines);
                break;
            case ActivationPhase.NeedsCard:
                // ReleaseSelection.Tester chooses the shorter instruction, which leaves out the
                // feature-selection steps.
                yield return T(ReleaseSelection.Tester
                    ? "Switch the camera off and put the formatted SD card in your PC's card slot or a card reader, then prepare the card."
                    : "Switch the camera off and put the formatted SD card in your PC's card slot or a card reader. Choose free features in Step 1. Install on card (or activate your licence key in Activate pro first), review the included features, then prepare the card.");
                yield return ControlFactory.Button("Copy features to card", _store.PrepareCard, bordered: false);
                break;
            // The app keeps running and waits for the same camera to return after replug; nothing
            // here needs a click.
            case ActivationPhase.Reconnect:
                yield return T("Leave the camera switched on.");
                yield return ControlFactory.Replug();
                yield return T("Installation will continue automatically.");
                yield return ControlFactory.Horizontal(12, ControlFactory.Spinner(), ControlFactory.Text("Waiting for the same camera…", 12, Palette.Dim));
                break;
            // During read-back the fallback text and button appear only if the store offers them.
            case ActivationPhase.VerifyReconnect:
                yield return T("Keep the camera on.");
                yield return ControlFactory.Replug();
                yield return T("The app will read back and verify the installed firmware before asking you to restart.");
                yield return ControlFactory.Spinner();
                foreach (var control in VerifyFallback()) yield return control;
                break;
            // Read firmware here calls OpenUninstall, which switches to the read-only firmware
            // check, enabled only when CanOpenUninstall is true.
            case ActivationPhase.Recovery:
                yield return T("Keep the camera powered. Use the session report to inspect the stopped installation before attempting recovery. To see what state the firmware is in, choose Read firmware. That only reads; it changes nothing.");
                yield return ControlFactory.Button("Open session report", _store.ShowReport, bordered: false);
                yield return ControlFactory.Button("Read firmware", _store.OpenUninstall, _store.CanOpenUninstall, bordered: true);
                break;
            // The guarded case comes before the plain Active case below, which would otherwise
            // catch every Active state first.
            case ActivationPhase.Active when _store.LauncherConfirmed:
                yield return T(ReleaseSelection.LaunchInstruction);
                yield return Report();
                break;
            case ActivationPhase.Active:
                // Restart steps depend on RequestedMode: any mode other than Standard only needs an
                // off and on; Standard needs the battery out for 30 seconds. Both append the store's
                // feature summary.
                yield return T(_store.RequestedMode != InstallationMode.Standard
                    ? "1. Disconnect USB.\n2. Switch the camera off and on normally, without holding any buttons. Keep the battery and SD card inserted.\n3. " + ReleaseSelection.LaunchInstruction + "\n" +
                      "Included: " + _store.FeatureSummary + "."
                    : "1. Switch the camera off and disconnect USB.\n2. Remove the battery for 30 seconds, then reinsert it. Keep the SD card inserted.\n3. Switch on normally, without holding any buttons. " + ReleaseSelection.LaunchInstruction + "\n" +
                      "Included: " + _store.FeatureSummary + "."
                );
                // Once the store reports LauncherConfirmed, the guarded case above renders instead
                // of these steps.
                yield return ControlFactory.Button("Launcher is visible", _store.ConfirmLauncher, bordered: false);
                yield return Report();
                break;
            // Phases with no install page, such as Found and Removed, yield nothing,
            // leaving just the header, error and close button.
            default:
                yield break;
        }
    }

    /// <summary>
    /// Uninstall body for each phase; like InstallPages, nothing follows the switch.
    /// </summary>
    private IEnumerable<Control> UninstallPages()
    {
        switch (_store.Phase)
        {
            // Four phases share one intro with three variants, chosen in order: KeepPowered, then
            // Continuing, then the full fresh-start steps with the card-out warning.
            case ActivationPhase.Connect or ActivationPhase.WaitingForCamera or ActivationPhase.NeedsCard or ActivationPhase.Active:
                if (_store.KeepPowered)
                {
                    yield return KeepPoweredNote();
                    yield return ControlFactory.Replug();
                    yield return T("Then click Read firmware. This only reads the firmware in the camera and shows what it found. It changes nothing.");
                }
                else if (_store.Continuing)
                {
                    yield return T("Leave the camera switched on.");
                    yield return ControlFactory.Replug();
                    yield return T("The app then reads the firmware again; after that you can choose to uninstall.");
                }
                else
                {
                    yield return T("This returns a camera with Pro mode to the original Panasonic firmware 2.1. First the app only reads the firmware in the camera and shows what it found; nothing is changed until you choose to uninstall.");
                    yield return CardOutNote();
                    yield return T(
                        "1. Switch the camera off and disconnect USB.\n" +
                        "2. Take the SD card out of the camera and leave it out.\n" +
                        "3. Take the battery out for 30 seconds, then put it back (at least 50% charge).\n" +
                        "4. Hold Playback + AF-ON + Down (on d-pad) while flicking the power switch from off to on.\n" +
                        "5. Wait one minute, then connect the USB cable to your PC.");
                }
                // WaitingForCamera replaces the Read firmware button with the camera wait; the other
                // three phases show the button, disabled while Busy.
                if (_store.Phase == ActivationPhase.WaitingForCamera)
                    foreach (var control in CameraWait()) yield return control;
                else
                    yield return ControlFactory.Button("Read firmware", () => _store.StartFirmwareRead(), !_store.Busy, bordered: false);
                break;
            // Three outcomes: a passed dry run, a firmware state the store found, or neither,
            // which yields nothing.
            case ActivationPhase.Found:
                // After a passed dry run, Read firmware calls ContinueAfterDryRun rather than
                // StartFirmwareRead.
                if (_store.DryRunPassed)
                {
                    yield return T("Every check of the uninstall passed on this camera, and nothing was written to its firmware: the USB console " +
                        "answered, the camera's memory is as a battery-out start leaves it, the camera's own reader found the same firmware as the USB reading, " +
                        "and the memory was put back exactly as it was.");
                    yield return T("To uninstall now, leave the camera switched on.");
                    yield return ControlFactory.Replug();
                    yield return T("Then click Read firmware. To stop here, close this window; the camera is unchanged.");
                    yield return ControlFactory.Button("Read firmware", () => _store.ContinueAfterDryRun(), !_store.Busy, bordered: false);
                    yield return Report();
                }
                else if (_store.FoundState is { } state)
                {
                    // A missing description becomes empty, so the sentence still reads "Found in
                    // the camera: ."
                    var description = _store.FoundDescription ?? "";
                    // State 0 shows the original-firmware text; the state >= 1 check below then
                    // fails, so no uninstall controls appear.
                    if (state == PersistentState.Original)
                    {
                        yield return T("The camera has the original firmware 2.1. Every byte of the three firmware blocks was read twice and matches. There is no Pro mode installation to uninstall.");
                        yield return ControlFactory.Text("If Magic Lumix was in use on this camera before, its loader stays in the camera's memory until the battery has been out for 30 seconds.", 12, Palette.Dim);
                    }
                    else if (PersistentState.HasBooted(state))
                        yield return T("Found in the camera: " + description + ". Every byte of the three firmware blocks was read twice " +
                            "and matches a complete installation. Nothing has been changed.");
                    else
                    {
                        yield return T("Found in the camera: " + description + ". Every byte of the three firmware blocks was read twice. " +
                            "Uninstalling returns the camera to the original firmware from this state.");
                        yield return KeepPoweredNote();
                    }
                    // Extra advice only when this read followed a stopped run and the state counts
                    // as booted.
                    if (_store.ReadAfterStop && PersistentState.HasBooted(state))
                        yield return ControlFactory.Text("If the earlier stop reported a storage or driver error, send TORBETO the session report before switching the camera off. " +
                            "Otherwise the camera can be switched off normally.", 12, Palette.Dim);
                    // Uninstall controls are built only for state 1 and above; every lower state
                    // gets just the description and the report.
                    if (state >= 1)
                    {
                        // The "keep Pro mode" sentence is prefixed only for booted states; partial
                        // states go straight to the uninstall explanation.
                        yield return T((PersistentState.HasBooted(state) ? "To keep Pro mode, close this window. " : "") +
                            "To uninstall: the app undoes the installation one verified step at a time and reads everything back. About 15 minutes. " +
                            "Do not touch the camera or the cable until the app asks you to.");
                        yield return ControlFactory.Text("Dry run: the same console session and every check, including the camera's own reading of its firmware, " +
                            "but it stops before the first write and puts the camera's memory back. About 3 minutes.", 12, Palette.Dim);
                        // The restart warning belongs to the fresh-start path only, matching the
                        // intro variant chosen above.
                        if (!_store.KeepPowered && !_store.Continuing)
                            yield return ControlFactory.Text("If the camera was started with an SD card in it, or without the battery out for 30 seconds first, " +
                                "close this window and start again from step 1. Nothing has been changed.", 12, Palette.Dim);
                        yield return ControlFactory.Check("Battery is at least 50% charged", _store.UninstallBatteryConfirmed, v => _store.UninstallBatteryConfirmed = v);
                        // The sleep checkbox is left out when KeepPowered; the button condition
                        // below accepts KeepPowered in its place.
                        if (!_store.KeepPowered)
                            yield return ControlFactory.Check("Sleep Mode is off, so the camera cannot switch itself off (Setup menu, Economy)",
                                _store.UninstallSleepOffConfirmed, v => _store.UninstallSleepOffConfirmed = v);
                        // The card-out label also asks for the 30-second battery removal only on
                        // the fresh-start path.
                        yield return ControlFactory.Check(
                            !_store.KeepPowered && !_store.Continuing
                                ? "No SD card in the camera, and the battery was out for 30 seconds before this start"
                                : "No SD card in the camera", _store.UninstallCardOutConfirmed, v => _store.UninstallCardOutConfirmed = v);
                        // Both buttons share one enable rule. Example: KeepPowered true, battery
                        // and card boxes checked, sleep box unchecked, not Busy gives enabled.
                        // Without KeepPowered the same boxes leave both disabled until sleep is
                        // checked. The argument to ConfirmUninstall selects the dry run.
                        yield return ControlFactory.Horizontal(12,
                            ControlFactory.Button("Uninstall Pro mode", () => _store.ConfirmUninstall(false),
                                !_store.Busy && _store.UninstallBatteryConfirmed && _store.UninstallCardOutConfirmed && (_store.UninstallSleepOffConfirmed || _store.KeepPowered), bordered: false),
                            ControlFactory.Button("Dry run (no firmware write)", () => _store.ConfirmUninstall(true),
                                !_store.Busy && _store.UninstallBatteryConfirmed && _store.UninstallCardOutConfirmed && (_store.UninstallSleepOffConfirmed || _store.KeepPowered), bordered: true));
                    }
                    // The report button closes every FoundState branch, including state 0, and is
                    // null when there is no session URL.
                    yield return Report();
                }
                break;
            // Same progress view as install, plus a warning to keep power and USB connected.
            case ActivationPhase.Checking or ActivationPhase.Installing or ActivationPhase.VerifyingStorage:
                yield return ControlFactory.Horizontal(14, ControlFactory.Spinner(), T(_store.Status));
                yield return ControlFactory.Text("Keep USB and the battery connected. Do not switch the camera off.", 12, Palette.Dim);
                if (_store.ConsoleLines.Count > 0)
                    yield return ControlFactory.Terminal(_store.ConsoleLines);
                yield break;
            case ActivationPhase.Reconnect:
                yield return T("Leave the camera switched on.");
                yield return ControlFactory.Replug();
                // The text names whichever run is active, taken from the store's DryRun flag.
                yield return T((_store.DryRun ? "The dry run" : "The uninstall") + " continues automatically. The camera can take up to a minute to answer.");
                yield return ControlFactory.Horizontal(12, ControlFactory.Spinner(), ControlFactory.Text("Waiting for the same camera…", 12, Palette.Dim));
                break;
            case ActivationPhase.VerifyReconnect:
                yield return T("Keep the camera on.");
                yield return ControlFactory.Replug();
                yield return T("The app reads back the firmware and compares every byte with the original.");
                yield return ControlFactory.Spinner();
                foreach (var control in VerifyFallback()) yield return control;
                break;
            // Unlike the install Recovery page, Read firmware is the primary button here and
            // the report is secondary.
            case ActivationPhase.Recovery:
                yield return KeepPoweredNote();
                yield return T("To see what state the firmware is in, choose Read firmware. That only reads; it changes nothing.");
                yield return ControlFactory.Button("Read firmware", _store.OpenUninstall, _store.CanOpenUninstall, bordered: false);
                yield return ControlFactory.Button("Open session report", _store.ShowReport, bordered: true);
                yield break;
            // VerificationDeferred chooses between the deferred-check text and the full read-back
            // confirmation.
            case ActivationPhase.Removed:
                yield return T(_store.VerificationDeferred
                    ? "The camera checked every byte of the restored firmware itself. The USB read-back was put off: to confirm it, start the " +
                      "camera in service mode after step 2 and choose Uninstall Pro mode again."
                    : "The camera's firmware storage holds the original firmware 2.1. Every byte of the three firmware blocks was read back twice and matches.");
                yield return T("The loader stays in the camera's memory until the battery is taken out:\n" +
                    "1. Switch the camera off and disconnect USB.\n" +
                    "2. Remove the battery for 30 seconds, then reinsert it.\n" +
                    "To use Magic Lumix again, install it in Super safe mode or Pro mode.");
                yield return Report();
                yield break;
            default:
                yield break;
        }
    }

    /// <summary>
    /// Separate report sheet; close is supplied by the caller, while the other actions go to the
    /// store.
    /// </summary>
    public Control Session(Action close)
    {
        // Open report folder needs a session URL and Copy log needs at least one event; the
        // spinner slot is null when not Busy.
        var actions = ControlFactory.Horizontal(16,
            ControlFactory.Button("Open report folder", _store.ShowReport, _store.SessionURL != null, bordered: true),
            ControlFactory.Button("Copy log", _store.CopySession, _store.Events.Count > 0, bordered: true),
            _store.Busy ? ControlFactory.Spinner() : null,
            ControlFactory.Button("Close", close, bordered: false));
        // Events are joined with a blank line between them; an empty log shows a placeholder
        // instead.
        var transcript = ControlFactory.Text(
            _store.Events.Count == 0 ? "No camera operations yet." : string.Join("\n\n", _store.Events),
            12, null, FontWeight.Normal, true, true);
        transcript.Margin = new Thickness(18);
        // A fixed 420-pixel height keeps a long log scrolling inside the sheet instead of growing
        // it.
        var view = new ScrollViewer { Content = transcript, Height = 420 };
        return ControlFactory.Vertical(24, new LauncherText("Session report"), ControlFactory.Rule(), actions,
            new Border { Background = Palette.Panel, Child = view });
    }
}
