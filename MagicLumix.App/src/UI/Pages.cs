/*
 * Builds the Avalonia pages of the helper's workspace, one method per section. Each page is
 * assembled fresh from the current state of the activation, licensing, welcome, update and help
 * stores. Build picks the page for a section, and each page method reads store properties to
 * choose which texts, buttons and spinners appear. Button clicks and text changes go back to store
 * methods, so the pages keep almost no state of their own. The exception is the licence key box:
 * it is created once and reused on every rebuild, so it is detached from its old parent before
 * each new page adopts it. Help text is turned into selectable, formatted blocks by a small inline
 * markup parser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MagicLumix.Core;
using MagicLumix.Core.Stores;

namespace MagicLumix.App.UI;

/// <summary>
/// Takes the stores through a primary constructor. The showSession callback is handed in by the
/// caller so the Help page can open the session view without knowing how it is shown.
/// </summary>
sealed class Pages(
    ActivationStore store,
    WelcomeStore welcome,
    UpdateStore updates,
    AppHelpStore help,
    Action showSession)
{
    /// <summary>
    /// Opened in the browser by every "Get pro version" button, on both the Welcome and Activate
    /// pro pages.
    /// </summary>
    const string FullVersionPage = "https://www.vendor.example/magic-lumix-full-version/";
    /// <summary>
    /// A single key box lives as long as this object and is placed into each newly built Activate
    /// pro page. Its event handlers are therefore attached only once, not once per rebuild.
    /// </summary>
    readonly TextBox keyBox = KeyBox();
    /// <summary>
    /// Reassigned every time the Activate pro page builds its key entry block. It stays null until
    /// that block has been shown.
    /// </summary>
    Button? activateButton;
    /// <summary>
    /// Guards the one-time wiring of the key box handlers. Without it, each rebuild would add
    /// another handler, and one Enter press would start several activations.
    /// </summary>
    bool keyBoxWired;
    /// <summary>
    /// Shorthand so the page methods read licensing state through the activation store they were
    /// given.
    /// </summary>
    LicensingStore Licensing => store.Licensing;

    /// <summary>
    /// Maps a section to a new control tree. The discard arm sends every section not listed above,
    /// including Updates, to the Updates page.
    /// </summary>
    public Control Build(WorkspaceSection section) => section switch
    {
        WorkspaceSection.Welcome => Welcome(),
        WorkspaceSection.ActivatePro => ActivatePro(),
        WorkspaceSection.Card => Card(),
        WorkspaceSection.Activate => Activation(),
        WorkspaceSection.Tester => Tester(),
        WorkspaceSection.Help => Help(),
        _ => Updates(),
    };

    /// <summary>
    /// Shows the version header, then either the welcome content from the welcome store or a short
    /// fallback text when no page has been loaded.
    /// </summary>
    Control Welcome()
    {
        // The version and build line and a rule come first in both branches.
        var items = new List<Control>
        {
            ControlFactory.Text("Magic Lumix " + updates.Version + " · build " + updates.Build, 13, Palette.Pink, FontWeight.Normal, true),
            ControlFactory.Rule(3),
        };

        // The pattern match binds the loaded page; a null page falls through to the fallback
        // branch.
        if (welcome.Page is { } page)
        {
            items.Add(new LauncherText("WELCOME"));
            items.Add(ControlFactory.Semibold(page.Title, 18));
            // An empty intro string adds no paragraph, so no blank gap appears under the title.
            if (page.Intro.Length > 0)
            {
                items.Add(ControlFactory.Text(page.Intro, 14, Palette.Dim, FontWeight.Normal, false, true));
            }

            // Two equal star columns with a 16-pixel gap column between them. Children left in
            // column 0 fill the left half, and column 2 holds the right half.
            var columns = new Grid { ColumnDefinitions = new("*,16,*") };
            // Tester builds show a single edition card, marked Active, built from the free feature
            // list. They show no Pro column and no buttons.
            if (ReleaseSelection.Tester)
            {
                columns.Children.Add(Edition("Tester version", "Active", welcome.Free));
            }
            else
            {
                // The free card only gets an "Active" badge when the licensing edition is exactly
                // "free"; otherwise its status is null and no badge is drawn.
                columns.Children.Add(
                    Edition(
                        "Free version",
                        Licensing.Edition == "free" ? "Active" : null,
                        welcome.Free));
                // The Pro card always has a badge: "Already Unlocked" once Pro is licensed,
                // otherwise "Licence key".
                var pro = Edition(
                    "Pro version",
                    Licensing.IsPro ? "Already Unlocked" : "Licence key",
                    welcome.ProColumn);
                // Placed in column 2 so it lines up on the right of the free card.
                Grid.SetColumn(pro, 2);
                columns.Children.Add(pro);
            }

            items.Add(columns);
            // The button row appears only outside tester builds.
            if (!ReleaseSelection.Tester)
            {
                // The activate button is left out, by passing null, when keys are not used in this
                // build or Pro is already unlocked. The purchase button is always present.
                var buttons = ControlFactory.Horizontal(12,
                    ControlFactory.Button("Get pro version", () => ControlFactory.Open(FullVersionPage)),
                    LicensingStore.BundledOnly || Licensing.IsPro
                        ? null
                        : ControlFactory.Button("Activate pro version", () => store.Section = WorkspaceSection.ActivatePro));
                // A second grid with the same column layout puts the buttons in column 2, so they
                // sit under the Pro card and not under the free card.
                var aligned = new Grid { ColumnDefinitions = new("*,16,*") };
                Grid.SetColumn(buttons, 2);
                aligned.Children.Add(buttons);
                items.Add(aligned);
            }
            // Each link gets its own vertical group. Its note is added only when the note text is
            // not empty.
            foreach (var link in page.Links)
            {
                items.Add(ControlFactory.Vertical(
                    8,
                    ControlFactory.Link(link.Label, link.Url),
                    link.Note.Length > 0 ? ControlFactory.Text(link.Note, 13, Palette.Dim) : null));
            }

            // Same empty-string rule as the intro: no footer text, no footer block.
            if (page.Footer.Length > 0)
            {
                items.Add(ControlFactory.Text(page.Footer, 13, Palette.Dim, FontWeight.Normal, false, true));
            }
        }
        else
        {
            // Fallback when the welcome store has no page, for example when nothing has been
            // loaded yet.
            items.Add(new LauncherText("WELCOME"));
            items.Add(ControlFactory.Text(
                "Activate a licence key in Activate pro, or continue to Step 1. Install on card for the free features.",
                14,
                Palette.Dim));
        }

        // Spreads the list into the page factory's arguments.
        return ControlFactory.Page([.. items]);
    }

    /// <summary>
    /// Draws one edition card: a header with an optional badge on the right, a rule, then a dash
    /// bullet per feature with an optional description below the name.
    /// </summary>
    static Control Edition(string title, string? status, WelcomeFeatureItem[] items)
    {
        // In a DockPanel, children are docked in the order they are added, and the last child
        // fills what is left. The badge must go in before the title so it claims the right edge.
        var header = new DockPanel();
        // A null status means no badge, and the title then takes the whole header width.
        if (status is not null)
        {
            var badge = ControlFactory.Text(status, 12, Palette.Pink, FontWeight.Normal, true);
            DockPanel.SetDock(badge, Dock.Right);
            // Without wrapping, the badge keeps its full width and the title gets the remaining
            // space.
            badge.TextWrapping = TextWrapping.NoWrap;
            header.Children.Add(badge);
        }

        // Added last, so with the panel's default last-child fill it takes the space left of the
        // badge.
        header.Children.Add(ControlFactory.Semibold(title, 16));
        var panel = ControlFactory.Vertical(14, header, ControlFactory.Rule(2));
        // An empty item array leaves the card with only its header and rule.
        foreach (var item in items)
        {
            // Each row docks the bullet on the left, and the name and description stack fills the
            // rest.
            var row = new DockPanel();
            var bullet = ControlFactory.Text("–", 14, Palette.Dim);
            bullet.Margin = new(0, 0, 10, 0);
            DockPanel.SetDock(bullet, Dock.Left);
            row.Children.Add(bullet);
            row.Children.Add(ControlFactory.Vertical(
                4,
                ControlFactory.Text(item.Name, 14),
                item.Description.Length > 0 ? ControlFactory.Text(item.Description, 12, Palette.Dim) : null));
            panel.Children.Add(row);
        }

        // Padding and background are set here, so every edition card looks the same whichever
        // column it is in.
        return new Border { Background = Palette.Panel, Padding = new(22), Child = panel };
    }

    /// <summary>
    /// Masks the typed key with bullets and caps the box width at 520, the same width given to its
    /// block further down.
    /// </summary>
    static TextBox KeyBox() => new()
    {
        Watermark = "ML-…",
        PasswordChar = '•',
        MaxWidth = 520,
        FontSize = 14,
    };

    /// <summary>
    /// Builds the licence key page. Which blocks appear depends on whether keys are used at all,
    /// whether a full licence is active, whether it is Pro, and whether an unactivated key has been
    /// typed.
    /// </summary>
    Control ActivatePro()
    {
        // Handlers go on the long-lived box only on the first build of this page.
        if (!keyBoxWired)
        {
            keyBoxWired = true;
            // Copies typed text into the licensing store. The inequality check skips writes when
            // the store already holds the same text, which also stops the echo when the code below
            // sets the box from the store.
            keyBox.TextChanged += (_, _) =>
            {
                if (Licensing.KeyInput != (keyBox.Text ?? ""))
                {
                    Licensing.KeyInput = keyBox.Text ?? "";
                }
            };
            // Enter activates the key under the same busy and card-configuration checks used to
            // enable the key box itself.
            keyBox.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter && !Licensing.Busy && store.CanConfigureCard)
                {
                    Licensing.Activate();
                }
            };
        }

        // Brings the box in line with the store when the stored input changed elsewhere. Setting
        // Text raises TextChanged, but the guard above then finds the values equal and writes
        // nothing back.
        if ((keyBox.Text ?? "") != Licensing.KeyInput)
        {
            keyBox.Text = Licensing.KeyInput;
        }
        // In Avalonia a control can have only one parent. The box still belongs to the previous
        // page's tree, so it must be removed from there before it is added to the new layout.
        Detach(keyBox);

        var items = new List<Control>
        {
            new LauncherText("ACTIVATE PRO"),
            ControlFactory.Rule(3),
        };
        // Builds that use no licence keys show only the local-test notice and the closing hint; no
        // key entry appears.
        if (LicensingStore.BundledOnly)
        {
            items.Add(ControlFactory.Text(
                "Local test build, not for release. Licence keys are not used here; Pro mode can be chosen in Step 2. Install on camera without one.",
                14,
                Palette.Pink));
        }
        else
        {
            // The "activated" block appears only for an active full licence with no newly typed
            // key waiting. Typing a new key hides it so the page switches to entry mode.
            if (Licensing.IsFullVersion && !Licensing.HasPendingKey)
            {
                items.Add(ControlFactory.Semibold(
                    Licensing.EditionTitle + " version activated",
                    18));
                items.Add(ControlFactory.Text(Licensing.Status, 13, Palette.Pink));
                // The saved key is shown only by its suffix, and only when the state holds a
                // licence.
                if (Licensing.State?.License is { } savedLicense)
                {
                    items.Add(ControlFactory.Text(
                        "Key ending " + savedLicense.Suffix,
                        12,
                        Palette.Dim,
                        FontWeight.Normal,
                        true));
                }

                // The wording differs for Pro and other full editions. Only Pro mentions that Pro
                // mode can be chosen in the camera install step.
                items.Add(ControlFactory.Text(
                    Licensing.IsPro
                        ? "Step 1. Install on card now gives your SD card the Pro version's features, and Pro mode can be chosen in Step 2. Install on camera."
                        : "Step 1. Install on card now gives your SD card the "
                            + Licensing.EditionTitle
                            + " version's features. Features listed only for Pro need a Pro licence key.",
                    14,
                    Palette.Dim));
                // Re-checks the saved licence. It is disabled while a check runs or while the card
                // cannot be configured.
                items.Add(ControlFactory.Button(
                    "Check licence",
                    () => Licensing.Refresh(),
                    !Licensing.Busy && store.CanConfigureCard,
                    primary: true));
            }

            // Trace of the cases: Pro with no typed key shows only the activated block. A non-Pro
            // full edition with no typed key shows both blocks, split by a rule. Any typed key, or
            // no full licence at all, shows only this entry block.
            if (!Licensing.IsPro || Licensing.HasPendingKey)
            {
                // The separating rule appears only when the activated block above was drawn as
                // well.
                if (Licensing.IsFullVersion && !Licensing.HasPendingKey)
                {
                    items.Add(ControlFactory.Rule(3));
                }

                items.Add(ControlFactory.Text(
                    Licensing.IsFullVersion
                        ? "Have a Pro licence key? Enter it here to replace the "
                            + Licensing.EditionTitle
                            + " key."
                        : "Enter your licence key to unlock the features of its version. "
                            + "An internet connection is needed. The key is saved on this PC.",
                    14,
                    Palette.Dim));

                // Enabled state is set on every build because the same box instance carries over
                // from the last build.
                keyBox.IsEnabled = !Licensing.Busy && store.CanConfigureCard;
                // Unlike the box, the button also needs a typed key, so an empty box cannot
                // trigger activation from a click.
                activateButton = ControlFactory.Button(
                    Licensing.Busy ? "Checking…" : "Activate key",
                    () => Licensing.Activate(),
                    enabled: !Licensing.Busy && store.CanConfigureCard && Licensing.HasPendingKey,
                    primary: false);

                // Fixed at 520 to match the box's maximum width, so the button sits right after
                // the box.
                var keyBlock = ControlFactory.Vertical(8, ControlFactory.Semibold("Licence key", 13), keyBox);
                keyBlock.Width = 520;
                var activateLine = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                };
                activateLine.Children.Add(keyBlock);
                activateLine.Children.Add(activateButton);
                // Bottom alignment lines the button up with the text box and not with the "Licence
                // key" label above it.
                activateButton.VerticalAlignment = VerticalAlignment.Bottom;
                items.Add(activateLine);

                // Any licensing error is shown under the key row, in the same accent colour as
                // other warnings.
                if (Licensing.Error is { } activateError)
                {
                    items.Add(ControlFactory.Text(activateError, 13, Palette.Pink, FontWeight.Normal, false, true));
                }

                // A saved key that has not given a full version still gets a re-check button here,
                // because the activated block with its own button is not shown.
                if (Licensing.HasKey && !Licensing.IsFullVersion)
                {
                    items.Add(ControlFactory.Button(
                        "Check licence",
                        () => Licensing.Refresh(),
                        !Licensing.Busy && store.CanConfigureCard,
                        primary: true));
                }
                // The heading wording depends on whether a lower full edition is already active.
                items.Add(ControlFactory.Semibold(
                    Licensing.IsFullVersion ? "No Pro licence key yet?" : "No licence key yet?",
                    13));
                items.Add(ControlFactory.Button("Get pro version", () => ControlFactory.Open(FullVersionPage)));
            }
        }

        // Shown in every branch, including builds without keys.
        items.Add(ControlFactory.Text(
            "Prepare the SD card again after changing your licence.",
            12,
            Palette.Dim));
        return ControlFactory.Page([.. items]);
    }

    /// <summary>
    /// Removes a control from whichever of these three Avalonia parent kinds holds it. A control
    /// with no parent, or with any other kind of parent, is left as it is.
    /// </summary>
    public static void Detach(Control control)
    {
        // Panels hold a children list, while decorators such as Border and content controls hold
        // one child in a property. Each needs its own way to let go of the control.
        switch (control.Parent)
        {
            case Panel panel: panel.Children.Remove(control); break;
            case Decorator decorator: decorator.Child = null; break;
            case ContentControl content: content.Content = null; break;
        }
    }

    /// <summary>
    /// Feature choice block for the card page. It either confirms the active licence or offers free
    /// features and a jump to key activation.
    /// </summary>
    Control Features()
    {
        // The same condition as the activated block on Activate pro, so both pages agree on when a
        // licence counts as active.
        if (Licensing.IsFullVersion && !Licensing.HasPendingKey)
        {
            return ControlFactory.Vertical(
                12,
                ControlFactory.Text(
                    Licensing.EditionTitle
                        + " version activated. Your SD card gets the "
                        + Licensing.EditionTitle
                        + " version's features.",
                    14,
                    Palette.Pink,
                    weight: FontWeight.SemiBold),
                Licensing.IsPro
                    ? null
                    : ControlFactory.Text(
                        "Features listed for other versions need a licence key for that version (Activate pro).",
                        13,
                        Palette.Dim),
                Licensing.State?.License is { } savedLicense
                    ? ControlFactory.Text("Key ending " + savedLicense.Suffix, 12, Palette.Dim, FontWeight.Normal, true)
                    : null,
                Licensing.Error is { } validationError
                    ? ControlFactory.Text(validationError, 13, Palette.Pink, FontWeight.Normal, false, true)
                    : null);
        }
        // Without an active licence, the user either confirms free features in the store or goes
        // to key activation.
        return ControlFactory.Vertical(
            16,
            ControlFactory.Text(
                "The free version needs no licence key. A licence key adds the features of its "
                    + "version. Activate your key in Activate pro.",
                14,
                Palette.Dim),
            ControlFactory.Horizontal(
                14,
                ControlFactory.Button(
                    "Use free features",
                    Licensing.UseFree,
                    !Licensing.Busy && store.CanConfigureCard),
                ControlFactory.Button("Activate pro", () => store.Section = WorkspaceSection.ActivatePro, primary: true)),
            Licensing.HasPendingKey
                ? ControlFactory.Text(
                    "A licence key was entered in Activate pro but not activated. Activate it there, "
                        + "or choose free features.",
                    13,
                    Palette.Pink)
                : Licensing.AccessConfirmed
                ? ControlFactory.Text(Licensing.Status, 13, Palette.Pink)
                : null,
            Licensing.Error is { } error ? ControlFactory.Text(error, 13, Palette.Pink, FontWeight.Normal, false, true) : null
        );
    }

    /// <summary>
    /// Card preparation page: an intro, step 1 to choose features (a fixed text in tester and local
    /// test builds), then step 2 to review and copy, with copy results and a way on to camera
    /// installation.
    /// </summary>
    Control Card()
    {
        var items = new List<Control>
        {
            new LauncherText("COPY FEATURES TO CARD"),
        };
        // The info banner explaining card updates is left out in tester builds.
        if (!ReleaseSelection.Tester)
        {
            items.Add(ControlFactory.InfoBanner(
                "The Magic Lumix camera features run from your SD card. "
                    + "To add them for the first time or to update your existing Magic Lumix SD card with the latest updates from TORBETO - proceed with Step 1.",
                "Just updating or adding the latest camera features? You do not need to do Step 2 again if your camera already runs Magic Lumix either in Super Safe Mode or Pro Mode."));
        }
        items.Add(ControlFactory.Text(
                ReleaseSelection.Tester
                    ? "Copy the tester launcher to the card, then install Magic Lumix on your camera."
                    : "Choose your features, copy them to the card, then install Magic Lumix on your camera.",
                14,
                Palette.Dim));
        items.Add(ControlFactory.Rule(3));
        items.Add(ControlFactory.Semibold(ReleaseSelection.Tester ? "1. Tester version" : "1. Choose your features", 18));
        // Three mutually exclusive texts for step 1: tester build, local test build, or the normal
        // feature choice block.
        if (ReleaseSelection.Tester)
        {
            items.Add(ControlFactory.Text(
                "This tester version installs the Magic Lumix launcher with Quake and the card benchmark, "
                    + "using Super safe mode only. It checks that preparing the card, the USB connection and "
                    + "installation work on your PC and camera. Camera features will be unlocked in a later "
                    + "release; no licence key is used.",
                14,
                Palette.Dim));
        }
        else if (ReleaseSelection.LocalTest)
        {
            items.Add(ControlFactory.Text(
                "Local test build, not for release. It copies the release card bundled in this app ("
                    + ReleaseSelection.FeatureSummary
                    + "). No licence key is used and nothing is downloaded; Pro mode can be chosen in Step 2. "
                    + "Install on camera.",
                14,
                Palette.Pink));
        }
        else
        {
            // Only normal builds get the interactive feature choice.
            items.Add(Features());
        }
        items.Add(ControlFactory.Rule(3));

        var destination = new List<Control>
        {
            ControlFactory.Semibold("2. Review and copy to SD card", 18),
        };
        // The feature list is shown only once access is confirmed and no typed key is waiting.
        // Otherwise the user is told to choose or activate first.
        if (Licensing.AccessConfirmed && !Licensing.HasPendingKey)
        {
            if (Licensing.CardFeatures.Length > 0)
            {
                destination.Add(ControlFactory.Semibold("Your SD card will include:", 13));
                destination.Add(ControlFactory.Text(
                    string.Join(" · ", Licensing.CardFeatureLabels),
                    15,
                    Palette.Pink,
                    weight: FontWeight.SemiBold));
            }
            else
            {
                destination.Add(ControlFactory.Text(
                    "Check your licence to see its available downloads before continuing.",
                    13,
                    Palette.Dim));
            }
            // The property pattern matches only a non-null, non-empty missing list, so an empty
            // array adds no line.
            if (Licensing.State?.MissingFeatures is { Length: > 0 } missing)
            {
                destination.Add(ControlFactory.Text(
                    "Not currently available: "
                        + string.Join(", ", missing)
                        + ".",
                    12,
                    Palette.Dim));
            }
        }
        else
        {
            destination.Add(ControlFactory.Text(
                "Choose free features above, or activate your licence key in Activate pro, before continuing.",
                13,
                Palette.Dim));
        }
        destination.Add(ControlFactory.Text(
            "Format the card in the camera, then insert it into your PC's card slot or a card reader. "
                + "The app copies the features listed above and verifies every file.",
            13,
            Palette.Dim));
        // Copying needs both the store's card-configuration check and the licensing store's
        // approval. The backup button appears only when the last card result recorded a backup.
        destination.Add(ControlFactory.Horizontal(
            16,
            ControlFactory.Button(
                "Copy features to card",
                () => store.ChooseCardDestination(),
                store.CanConfigureCard && Licensing.CanPrepareCard),
            store.Busy ? ControlFactory.Spinner() : null,
            store.CardResult?.Backup is { } ? ControlFactory.Button("Show backup", store.RevealCardBackup, primary: true) : null));

        if (store.Busy)
        {
            destination.Add(ControlFactory.Text(Licensing.Status, 13, Palette.Dim));
        }
        // Result lines appear only after a copy attempt has produced a result.
        if (store.CardResult is not null)
        {
            destination.Add(ControlFactory.Text(store.CardStatus, 13, Palette.Dim, FontWeight.Normal, false, true));
            // When the store reports the card is no longer ready for the current choice, a prompt
            // to prepare it again replaces the continue button.
            destination.Add(store.CardIsReady
                ? ControlFactory.Button(
                    "Continue to camera installation",
                    store.ContinueToCameraSetup,
                    enabled: !store.Busy,
                    primary: true)
                : ControlFactory.Text(
                    "Your feature choice changed. Prepare the card again before continuing.",
                    13,
                    Palette.Pink));
        }
        items.Add(ControlFactory.Vertical(14, [.. destination]));
        return ControlFactory.Page([.. items]);
    }

    /// <summary>
    /// Camera installation page: a power warning or the three setup steps, a mode selector,
    /// Standard-mode confirmations, and for non-tester builds an uninstall block.
    /// </summary>
    Control Activation()
    {
        var items = new List<Control>
        {
            ControlFactory.Text("Magic Lumix for S9 firmware 2.1", 13, Palette.Pink, FontWeight.Normal, true),
            ControlFactory.Rule(3),
        };
        // While the store says the camera must stay powered, this warning is shown and the step
        // panel below is hidden.
        if (store.KeepPowered)
        {
            items.Add(ControlFactory.Text(
                "Keep the camera powered. Do not switch it off and do not take the battery out. Choose Read firmware: it only reads the firmware in the camera and shows what state it is in.",
                14,
                Palette.Pink,
                weight: FontWeight.SemiBold));
        }

        items.Add(ControlFactory.Vertical(
            16,
            new LauncherText("INSTALLING MAGIC LUMIX"),
            ControlFactory.Text(
                "Load new features from your SD card with a small loader in your camera",
                15,
                Palette.Dim)));

        // The three-step guide appears only when no power warning is active.
        if (!store.KeepPowered)
        {
            items.Add(ControlFactory.Panel(
                ControlFactory.Vertical(
                    20,
                    Step(
                        1,
                        "Prepare your SD card",
                        ReleaseSelection.Tester
                            ? "In Step 1. Install on card, copy the tester launcher to a card formatted in the camera."
                            : "In Step 1. Install on card, choose free features (or activate your licence "
                                + "key in Activate pro first), review the included features, then copy them "
                                + "to a card formatted in the camera."),
                    Divider(),
                    Step(
                        2,
                        "Connect camera via USB",
                        "Your camera has to be connected in service mode. Hold Playback + AF-ON + Down (on d-pad) simultaneously whilst switching on. Once powered on connect the USB cable."),
                    Divider(),
                    Step(
                        3,
                        "Click the Start install button",
                        "The installer will take it from here.")),
                22));
        }

        var selector = new Grid();
        // Modes appear in enum declaration order. Tester builds keep only SuperSafe, so their selector
        // has a single column.
        var modes = Enum.GetValues<InstallationMode>()
            .Where(m => !ReleaseSelection.Tester || m == InstallationMode.SuperSafe)
            .ToList();
        for (var i = 0; i < modes.Count; i++)
        {
            var mode = modes[i];
            selector.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // Standard is locked until the store unlocks it. A Pro user still locked sees
            // "unavailable" rather than a prompt to buy Pro.
            var proLocked = mode == InstallationMode.Standard && !store.StandardModeUnlocked;
            var active = store.Mode == mode;
            var label = new TextBlock
            {
                Text = proLocked ? mode.Title() + " · " + (Licensing.IsPro ? "unavailable" : "Pro version") : mode.Title(),
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = active ? Palette.Background : Palette.Foreground,
            };
            var content = new Border { Child = label, Padding = new(0, 9) };
            // Each pass declares its own mode local, so every click handler captures its own mode
            // and not the loop's last value.
            var cell = ControlFactory.Plain(content, () => store.ChooseMode(mode), active ? Palette.Pink : Palette.Selection);
            cell.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // Locked cells stay visible but disabled and are drawn at 45% opacity.
            cell.IsEnabled = store.CanChooseMode && !proLocked;
            cell.Opacity = proLocked ? 0.45 : 1;
            // Inner edges get 1 pixel each, giving a 2-pixel gap between cells while the outer
            // edges stay flush. With two modes: first (0,0,1,0), second (1,0,0,0). With one mode,
            // both checks hit and every margin is 0.
            cell.Margin = new(i == 0 ? 0 : 1, 0, i == modes.Count - 1 ? 0 : 1, 0);
            Grid.SetColumn(cell, i);
            selector.Children.Add(cell);
        }

        var selectionItems = new List<Control>
        {
            selector,
            ControlFactory.Text(store.Mode.Summary(), 13, Palette.Dim),
        };
        // The Pro-key hint is shown only while Standard is locked, and never in tester builds.
        if (!store.StandardModeUnlocked && !ReleaseSelection.Tester)
        {
            selectionItems.Add(ControlFactory.Text(
                ActivationStore.StandardModeLocked,
                12,
                Palette.Dim));
        }
        // Standard mode asks the user to confirm battery and sleep settings. Both checkboxes write
        // straight into the store.
        if (store.Mode == InstallationMode.Standard)
        {
            selectionItems.Add(ControlFactory.Check(
                "Battery is at least 50% charged",
                store.BatteryConfirmed,
                v => store.BatteryConfirmed = v,
                store.CanChooseMode));
            selectionItems.Add(ControlFactory.Check(
                "Sleep Mode is off, so the camera cannot switch itself off (Setup menu, Economy)",
                store.SleepOffConfirmed,
                v => store.SleepOffConfirmed = v,
                store.CanChooseMode));
            selectionItems.Add(ControlFactory.Text(
                "Keep USB and the battery connected until installation and verification finish.",
                12,
                Palette.Dim));
        }

        items.Add(ControlFactory.Vertical(14, [.. selectionItems]));

        // Uninstall is offered only with Standard selected outside tester builds. The store
        // decides whether the button is enabled.
        if (!ReleaseSelection.Tester && store.Mode == InstallationMode.Standard)
        {
            items.Add(ControlFactory.Rule(3));
            items.Add(ControlFactory.Vertical(
                10,
                ControlFactory.Semibold("Uninstall Pro mode", 14),
                ControlFactory.Text(
                    "Returns a camera with Pro mode to the original firmware 2.1. The app reads the "
                        + "firmware in the camera first, undoes the installation step by step, then reads "
                        + "everything back. No licence key or SD card is needed.",
                    13,
                    Palette.Dim),
                ControlFactory.Button(
                    "Uninstall Pro mode…",
                    store.OpenUninstall,
                    store.CanOpenUninstall,
                    primary: true)));
        }

        return ControlFactory.Page([.. items]);
    }

    /// Barra de ação própria do ecrã de ativação
    public Control ActivationBar()
    {
        // Docks the store's primary action button on the right. The rest of the bar shows a
        // spinner while busy, and either the replug prompt or the current status text.
        var bar = new DockPanel { Background = Palette.Panel };
        var primaryButton = ControlFactory.Button(
            store.PrimaryTitle,
            store.PrimaryAction,
            enabled: store.PrimaryEnabled);
        DockPanel.SetDock(primaryButton, Dock.Right);
        bar.Children.Add(primaryButton);
        bar.Children.Add(ControlFactory.Horizontal(
            18,
            store.Busy ? ControlFactory.Spinner() : null,
            store.ReplugNeeded
                ? ControlFactory.Replug()
                : ControlFactory.Text(store.Status, 12, Palette.Dim)));
        return new Border
        {
            Child = bar,
            Padding = new(22),
            Background = Palette.Panel,
        };
    }

    /// <summary>
    /// One-pixel line in the selection colour, used between the setup steps.
    /// </summary>
    static Control Divider() => new Border { Height = 1, Background = Palette.Selection };

    /// <summary>
    /// One numbered step: a fixed 24-pixel number column on the left, with the title and subtitle
    /// stacked in the space that remains.
    /// </summary>
    static Control Step(int number, string title, string subtitle)
    {
        var row = new DockPanel();
        // The top margin and top alignment keep the number level with the title's first line when
        // the subtitle wraps.
        var numberText = new LauncherText($"{number}.", 2, Palette.Pink)
        {
            Width = 24,
            Margin = new(0, 2, 18, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(numberText, Dock.Left);
        row.Children.Add(numberText);
        row.Children.Add(ControlFactory.Vertical(
            7,
            ControlFactory.Semibold(title, 14),
            ControlFactory.Text(subtitle, 13, Palette.Dim)));
        return row;
    }

    /// <summary>
    /// Camera tester page: service mode connection state and driver setup, the service mode check,
    /// its results, then the console and colour bar section, which depends on the tester phase.
    /// </summary>
    Control Tester()
    {
        var items = new List<Control>
        {
            new LauncherText("CAMERA TESTER"),
            ControlFactory.Text(
                "Checks that the app can talk to your S9: first in service mode, then through the camera's HJ console. " +
                "Last, it hides the camera's screen layers, shows Panasonic's colour bars for 5 seconds and puts the screen back. " +
                "Nothing is written to the firmware and no Magic Lumix code is loaded.",
                14,
                Palette.Dim),
            ControlFactory.Rule(3),
            ControlFactory.Semibold("1. Service mode", 18),
            ControlFactory.Text(
                "Hold Playback + AF-ON + Down (on d-pad) while switching the camera on, then connect the USB cable to your PC. " +
                "With Pro mode installed and no SD card, wait one minute after switching on.",
                14),
            ControlFactory.Text(store.ConnectionTitle, 12, Palette.Dim, FontWeight.Normal, true),
        };
        // A connection hint can also bring a replug prompt and a button that returns the camera to
        // service mode, each under its own store flag.
        if (store.TesterConnectionHint is { } hint)
        {
            items.Add(ControlFactory.Text(hint, 14, Palette.Pink, weight: FontWeight.SemiBold));
            if (store.TesterNeedsReplug)
            {
                items.Add(ControlFactory.Replug());
            }
            if (store.CanReleaseTesterConsole)
            {
                items.Add(ControlFactory.Button(
                    "Put back to service mode",
                    () => store.ReleaseTesterConsole(),
                    primary: true));
            }
        }
        if (store.TesterReleasing)
        {
            items.Add(ControlFactory.Horizontal(
                12,
                ControlFactory.Spinner(),
                ControlFactory.Text("Waiting for the camera's console. This can take a minute.", 12, Palette.Dim)));
        }
        // Matches only a connected device that reports it needs a driver. The button shows
        // progress while setup runs.
        if (store.Device is { NeedsDriver: true })
        {
            items.Add(ControlFactory.Text(
                "Windows has no driver for the S9's service mode yet. Set up Windows' own USB driver once for this camera (Windows asks for administrator permission). Nothing is sent to the camera.",
                14,
                Palette.Pink));
            items.Add(ControlFactory.Horizontal(
                14,
                ControlFactory.Button(
                    store.DriverSetupRunning ? "Setting up…" : "Set up USB driver",
                    () => store.SetupDriver(),
                    enabled: store.CanSetupDriver),
                store.DriverSetupRunning ? ControlFactory.Spinner() : null));
        }
        // The service check needs a device in service mode with no driver missing. "Start again"
        // is offered only after the Read or Done phase.
        items.Add(ControlFactory.Horizontal(
            14,
            ControlFactory.Button(
                store.TesterPhase == TesterPhase.Reading ? "Reading the camera…" : "Test service mode",
                () => store.TestServiceMode(),
                enabled: store.CanTestCamera && store.Device is { IsService: true, NeedsDriver: false }),
            store.TesterPhase is TesterPhase.Read or TesterPhase.Done
                ? ControlFactory.Button("Start again", store.ResetTester, !store.Busy, primary: true)
                : null,
            store.TesterPhase == TesterPhase.Reading ? ControlFactory.Spinner() : null));
        if (store.KeepPowered)
        {
            items.Add(ControlFactory.Text(
                "Keep the camera powered. Do not switch it off and do not take the battery out. The console test is not offered in this state.",
                14,
                Palette.Pink,
                weight: FontWeight.SemiBold));
        }

        // The results panel appears only once at least one check exists.
        if (store.TesterChecks.Count > 0)
        {
            items.Add(Results());
        }

        // Step 2 is shown when the store offers the console test, during any console phase, or in
        // the Done phase once more than three checks are recorded.
        if (store.TesterConsoleOffered || store.TesterPhase is
            TesterPhase.Armed or TesterPhase.Running or TesterPhase.ShowingBars or TesterPhase.AskScreen
            || (store.TesterPhase == TesterPhase.Done && store.TesterChecks.Count > 3))
        {
            items.Add(ControlFactory.Rule(3));
            items.Add(ControlFactory.Semibold("2. Colour bars test pattern", 18));
            items.AddRange(ConsoleSection());
        }
        // Tester errors appear below both steps whatever the phase.
        if (store.TesterError is { } error)
        {
            items.Add(ControlFactory.Text(error, 13, Palette.Pink, FontWeight.Normal, false, true));
        }

        // A report button is added after a run only when the store holds a session URL.
        if (store.TesterPhase == TesterPhase.Done)
        {
            items.Add(ControlFactory.Text("To finish, switch the camera off.", 13, Palette.Dim));
            if (store.SessionURL is not null)
            {
                items.Add(ControlFactory.Button("Open session report", store.ShowReport, primary: true));
            }
        }
        return ControlFactory.Page([.. items]);
    }

    /// <summary>
    /// Lists each tester check as a pass or fail mark, a label, and a detail that fills the rest of
    /// the row.
    /// </summary>
    Control Results()
    {
        var checks = ControlFactory.Vertical(8);
        foreach (var check in store.TesterChecks)
        {
            // Passed checks get a green tick, and failed ones a cross in the accent colour.
            var mark = ControlFactory.Text(check.Passed ? "✔" : "✖", 13, check.Passed ? Palette.Green : Palette.Pink, weight: FontWeight.Bold);
            var name = ControlFactory.Semibold(check.Label, 13);
            // The label is kept on one line; the detail, added last, takes the remaining width.
            name.TextWrapping = TextWrapping.NoWrap;
            var detail = ControlFactory.Text(check.Detail, 13, Palette.Dim);
            // The mark and the label are docked left in that order, so the mark sits first.
            var row = new DockPanel();
            mark.Margin = new(0, 0, 10, 0);
            name.Margin = new(0, 0, 10, 0);
            DockPanel.SetDock(mark, Dock.Left);
            DockPanel.SetDock(name, Dock.Left);
            row.Children.Add(mark);
            row.Children.Add(name);
            row.Children.Add(detail);
            checks.Children.Add(row);
        }
        return new Border { Background = Palette.Panel, Padding = new(16), Child = checks };
    }

    Control Help()
    {
        // O título fica à esquerda (como nos outros ecrãs) e o botão sozinho à direita.
        var header = new DockPanel();
        // The button is docked right before the title is added, so the title fills the space to
        // its left.
        var sessionButton = ControlFactory.Button("Show session", showSession, primary: true);
        DockPanel.SetDock(sessionButton, Dock.Right);
        header.Children.Add(sessionButton);
        // Vertical centring lines the title up with the taller button beside it.
        header.Children.Add(new LauncherText("How It Works", 3) { VerticalAlignment = VerticalAlignment.Center });
        return ControlFactory.Page(
            header,
            ControlFactory.Rule(3),
            HelpText(help.Text),
            ControlFactory.Semibold("Release notes", 18),
            ReleaseNotes());
    }

    // O texto de ajuda chega em blocos: título, parágrafo e lista; cada bloco fica seleccionável.
    static Control HelpText(string text)
    {
        // The blocks are spaced 24 pixels apart; block types other than the three handled below
        // add nothing.
        var blocks = ControlFactory.Vertical(24);
        // The help store's raw text is split into typed blocks by the help parser, and each block
        // is matched by its type.
        foreach (var block in AppHelp.Blocks(text))
        {
            switch (block)
            {
                case AppHelp.Heading heading:
                    blocks.Children.Add(Inline(heading.Text, 18, FontWeight.SemiBold));
                    break;
                case AppHelp.Paragraph paragraph:
                    blocks.Children.Add(Inline(paragraph.Text));
                    break;
                case AppHelp.ListBlock list:
                    var items = ControlFactory.Vertical(8);
                    foreach (var item in list.Items)
                    {
                        var row = new DockPanel();
                        var bullet = ControlFactory.Text("•", 14, Palette.Pink);
                        bullet.Margin = new(0, 0, 10, 0);
                        DockPanel.SetDock(bullet, Dock.Left);
                        row.Children.Add(bullet);
                        row.Children.Add(Inline(item));
                        items.Children.Add(row);
                    }
                    blocks.Children.Add(items);
                    break;
            }
        }
        return blocks;
    }

    // Marcas no texto viram formatação Avalonia: **negrito**, *itálico* e [etiqueta](URL).
    // Um https: abre no browser; qualquer outro endereço fica como texto.
    static Control Inline(string text, double size = 14, FontWeight weight = FontWeight.Normal)
    {
        // Line height scales with the font size: 14 gives 19.6, 18 gives 25.2.
        var block = new SelectableTextBlock
        {
            FontSize = size,
            FontWeight = weight,
            Foreground = Palette.Foreground,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = size * 1.4,
        };
        // The three alternatives are tried left to right at each position. Because bold comes
        // first, "**x**" becomes bold x and not italic "*x*". The lazy groups end at the nearest
        // closing mark, so "*a* and *b*" gives two italics.
        var pattern = new Regex(
            @"\*\*(.+?)\*\*|\*(.+?)\*|\[([^\]]+)\]\(([^)\s]+)\)");
        // Tracks the end of the last match, so the plain text between matches can be copied out.
        var start = 0;
        foreach (Match match in pattern.Matches(text))
        {
            // Text between the previous match and this one becomes a plain run.
            if (match.Index > start)
            {
                block.Inlines.Add(new Run(text[start..match.Index]));
            }
            // Group 1 is set only for bold, group 2 only for italic, and otherwise the match is a
            // link with label and target in groups 3 and 4.
            if (match.Groups[1].Success)
            {
                block.Inlines.Add(new Run(match.Groups[1].Value) { FontWeight = FontWeight.Bold });
            }
            else if (match.Groups[2].Success)
            {
                block.Inlines.Add(new Run(match.Groups[2].Value) { FontStyle = FontStyle.Italic });
            }
            else
            {
                var label = match.Groups[3].Value;
                var url = match.Groups[4].Value;
                if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    var link = new TextBlock
                    {
                        Text = label,
                        Foreground = Palette.Pink,
                        TextDecorations = TextDecorations.Underline,
                        FontSize = size,
                        Cursor = new Cursor(StandardCursorType.Hand),
                    };
                    // Links open on pointer release; the link is a nested TextBlock inside the
                    // selectable text.
                    link.PointerReleased += (_, _) => ControlFactory.Open(url);
                    // Sitting the container on the text bottom keeps the link's baseline close to
                    // the text around it.
                    block.Inlines.Add(new InlineUIContainer(link)
                    {
                        BaselineAlignment = BaselineAlignment.TextBottom,
                    });
                }
                else
                {
                    block.Inlines.Add(new Run(label));
                }
            }
            // Moves past the whole marked-up span, so its markers never appear as text.
            start = match.Index + match.Length;
        }
        // Any text after the last match is added as a final plain run; text with no marks at all
        // becomes one run.
        if (start < text.Length)
        {
            block.Inlines.Add(new Run(text[start..]));
        }
        return block;
    }

    Control ReleaseNotes()
    {
        // Falls back to a message when no release, or no notes, have been loaded.
        var notes = updates.Release?.ReleaseNotes;
        if (notes is null)
        {
            // The fallback text depends on whether a check is still running.
            notes = updates.Checking
                ? "Loading release notes from TORBETO…"
                : "Release notes are unavailable. Check Updates to try again.";
        }
        return ControlFactory.Text(notes, 14, Palette.Dim, FontWeight.Normal, false, true);
    }

    Control Updates()
    {
        // Installing an update is held back while the activation store is busy, a wizard is shown,
        // verification must finish, or activation has reached its finished phase.
        var busy = store.Busy
            || store.WizardPresented
            || store.MustFinishVerification
            || store.Phase == ActivationPhase.Active;
        // "Check for updates" is disabled while checking or installing. The update button appears
        // only when an update is available, and Cancel only while installing.
        return ControlFactory.Page(
            new LauncherText("Updates"),
            ControlFactory.InfoBanner(
                "The updater checks TORBETO for the latest camera features, which Step 1 installs on your card. "
                    + "If you have already completed Step 2 and your camera already loads Magic Lumix, you "
                    + "don't need to repeat Step 2 to update to the latest camera features. Just repeat Step 1 "
                    + "to update the SD card you use for Magic Lumix. The updater also updates this app."),
            ControlFactory.Rule(3),
            ControlFactory.Text("Installed: Magic Lumix " + updates.Version, 14),
            ControlFactory.Horizontal(
                16,
                ControlFactory.Button(
                    "Check for updates",
                    () => updates.Check(),
                    enabled: !updates.Checking && !updates.Installing,
                    primary: true),
                updates.Available
                    ? ControlFactory.Button(
                        "Update and relaunch",
                        () => updates.Install(store),
                        enabled: !updates.Installing && !busy)
                    : null,
                updates.Installing ? ControlFactory.Button("Cancel", updates.Cancel, primary: true) : null),
            updates.Checking || updates.Installing ? ControlFactory.Spinner() : null,
            ControlFactory.Text(updates.Status, 14, Palette.Dim),
            updates.Error is { } error ? ControlFactory.Text(error, 14, Palette.Pink, FontWeight.Normal, false, true) : null,
            ControlFactory.Semibold("Release notes", 18),
            ReleaseNotes());
    }

    /// <summary>
    /// Yields the console test controls for the current tester phase. Phases without a case here
    /// yield nothing.
    /// </summary>
    IEnumerable<Control> ConsoleSection()
    {
        // Being an iterator, this runs when the caller enumerates it, so it reads the phase at
        // that moment.
        switch (store.TesterPhase)
        {
            // After the service check passes, it explains the console test and offers to start it,
            // unless the store is busy or the camera must stay powered.
            case TesterPhase.Read:
                yield return ControlFactory.Text(
                    "The app sets one memory setting so the camera opens its HJ console, "
                        + "then asks you to unplug and reconnect USB. It checks the console, "
                        + "reads Panasonic's code in memory, and shows colour bars on the "
                        + "camera screen for 5 seconds (the screen goes blank just before and "
                        + "after them). Keep the camera switched on.",
                    14);
                yield return ControlFactory.Button(
                    "Test HJ console",
                    () => store.StartConsoleTest(),
                    enabled: !store.Busy && !store.KeepPowered);
                break;

            // While waiting for the console, it shows a replug prompt and a spinner; Cancel resets
            // the tester.
            case TesterPhase.Armed:
                yield return ControlFactory.Text(
                    "Leave the camera switched on.",
                    14);
                yield return ControlFactory.Replug();
                yield return ControlFactory.Text(
                    "The camera can take up to a minute to answer.",
                    14);
                yield return ControlFactory.Horizontal(
                    12,
                    ControlFactory.Spinner(),
                    ControlFactory.Text("Waiting for the camera's console…", 12, Palette.Dim),
                    ControlFactory.Button("Cancel", store.ResetTester, primary: true));
                break;

            // One case for both phases. ShowingBars shows the look-now banner, Running shows a spinner
            // with the status, and both end with the console output.
            case TesterPhase.Running or TesterPhase.ShowingBars:
                if (store.TesterPhase == TesterPhase.ShowingBars)
                {
                    yield return ControlFactory.Text(
                        "LOOK AT THE CAMERA SCREEN NOW",
                        22,
                        Palette.Pink,
                        weight: FontWeight.Bold);
                    yield return ControlFactory.Text(
                        "Panasonic's colour bars should be showing. They switch off by themselves after 5 seconds.",
                        14);
                }
                else
                {
                    yield return ControlFactory.Horizontal(12, ControlFactory.Spinner(), ControlFactory.Text(store.Status, 13));
                }
                yield return ControlFactory.Terminal(store.ConsoleLines);
                break;

            // The user's yes or no goes back to the store as a boolean.
            case TesterPhase.AskScreen:
                yield return ControlFactory.Semibold(
                    "Did colour bars appear on the camera screen?",
                    18);
                yield return ControlFactory.Horizontal(
                    14,
                    ControlFactory.Button(
                        "Yes, I saw them",
                        () => store.AnswerScreen(true)),
                    ControlFactory.Button("No", () => store.AnswerScreen(false), primary: true));
                yield return ControlFactory.Terminal(store.ConsoleLines);
                break;

            // The console output is kept after the run, but only when it has lines.
            case TesterPhase.Done:
                if (store.ConsoleLines.Count > 0)
                {
                    yield return ControlFactory.Terminal(store.ConsoleLines);
                }
                break;
        }
    }
}
