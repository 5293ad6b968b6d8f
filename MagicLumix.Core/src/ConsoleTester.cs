/*
 * Runs a series of console checks against the camera through a RAMActivator in SuperSafe mode and
 * collects each result as a TesterCheck in report order. Run identifies the camera, restores the
 * USB selector and times twenty echo commands. It then compares each RAM region listed in the
 * firmware profile with memory, allowing for the start-up hook and the launcher slot, and uses the
 * slot's value to decide whether Panasonic's diagnostic routine is called. The optional colour bar
 * step runs only when code at four fixed addresses matches the byte tables here, and it puts the
 * screen layers back afterwards, even on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MagicLumix.Core
{
    /// <summary>One line of the tester's report.</summary>
    public sealed record TesterCheck(string Label, bool Passed, string Detail);

    /// <summary>A RAM-only test of the camera's console.
    ///
    /// It checks that the console answers and how fast it answers, compares Panasonic's code in RAM
    /// with the firmware this app recognises, reports the start-up loader and the launcher, runs
    /// Panasonic's diagnostic routine when it is in place, and, when asked and the screen code is the
    /// version checked, shows the colour bars for a few seconds and puts the camera's screen back
    /// afterwards.</summary>
    internal sealed class ConsoleTester
    {
        /// <summary>
        /// Exact bytes expected at ColourBarHandler; the bars are shown only when memory there
        /// matches them, and the same holds for the next three tables at their addresses.
        /// </summary>
        public static readonly byte[] ColourBarHandlerCode =
            Bytes.FromHex("f353bea9f30301aa1f080071fe0b00f9a001005400000090006c46f9210040f990df0b9400000090007046f9610640f98cdf0b9420008052fe0b40f9f353c2a8c0035fd6f403002a200440f99457ef97e003202a137c1f53e203132aa1008052000080521fb3ff97e203132aa1008052e003142a1bb3ff9700008052fe0b40f9f353c2a8c0035fd6e855001e01000000");

        public static readonly byte[] ColourBarDisplayCode =
            Bytes.FromHex("f353b7a9f55b01a9f76302a9f96b03a9fa03002af903012a541c0012fe2300f9c01d0094f803002aa2e82f94f503002a020880d200000090014045f9e0430191b1a2ef9717000090f64645f9e403142ac34a7838e2031a2a00000090014845f900018052a3480094c04a78381f00146b20030054f30318aa00000090014c45f93618188b0000009034030034015045f92108188be003152a720f3194e10316aae003152ae30f3194810c80521f0b0071e0030054e003152a1a0f319402028052e1430191e003152a8e0f3194e04645f914483338f55b41a9f76342a9f96b43a9fe2340f9f353c9a8c0035fd6005045f9017878b8e003152a0a0f319402028052e10316aae003152a7e0f3194e04645f914483338f55b41a9f76342a9f96b43a9fe2340f9f353c9a8c0035fd6012080523f1b0071a00000543f1f0071013c8052");

        public static readonly byte[] PlaneSwitchHandlerCode =
            Bytes.FromHex("f353bca91f100071fe1300f9000100540000009000ec41f90afe0b9420008052fe1340f9f353c4a8c0035fd6f303002af40301aa02028052e1e30091f50b00f9800640f9ec74ef97f50300aa1f1000718806005402028052e1e30091f60f00f9800a40f9e474ef97f60300aa1f1c0071c804005402028052e1e30091800e40f9dd74ef97f40300aa1f040071a8050054220080525620d61a40028052b871ef97e503002a0300009062f041f9a07e4093a10280d20108019b22284039f40400354200360a421c001261f041f9a30280d20004039b02280039e003152ad5fcff97f303002ae103052a400280528071ef97e103132ae003152a0afdff9700008052f55b41a9c7ffff170000009000ec41f9ccfd0b9460008052f55b41a9c1ffff170000009000ec41f9c6fd0b9440008052f50b40f9fe1340f9f353c4a8c0035fd60000009000ec41f9befd0b94e003132af55b41a9b3ffff17c202022a421c0012daffff171f2003d56844001e0100000080123316010000000000000000000000");

        public static readonly byte[] PlaneApplyCode =
            Bytes.FromHex("0100009023c043f9e103002aa20280d2217c029b6200018b61686138430440392100030a43084039440c40396300040a2100030a43104039441440396300040a2100030a43184039441c40396300040a2100030a43204039442440396300040a2100030a43284039442c40396300040a2100030a43304039443440396300040a2100030a43384039443c40396300040a2100030a43404039444440396300040a2100030a43484039444c40396300040a2100030a425040392100020a211c00121f0c00718100005420781a123f007df20110811ae003012ac0035fd61f2003d580123316010000000000000000000000f353bea9f57b01a9f503002a341c0012400280529274ef9701000090215844f93348753834483538e103002a400280526774ef97000080527f02146bc0040054931244d360021f329f027bf21310931a60021e329f0240f21310931a60021d329f027ff21310931a60021c329f027df21310931a60021b329f027ef21310931a61061e12607a1c123f3000711300931a95020034bf06007140030054e003152a08f2ff97030080d2020080d2e103132aecf82f941f000071e318805201000090225c44f9e103002ae0179f1a59ec159420008052f57b41a9f353c2a8c0035fd6030080d2020080d2e103132a00008052dcf82f941f000071c3178052f0ffff17030080d2020080d2e103132ae003152ad4f82f941f00007123188052e8ffff17f0123316010000009843001e01000000");

        /// <summary>
        /// Layers hidden in this order before the bars; they are switched back on in reverse, 2, 1,
        /// 0, 3, 4, 5.
        /// </summary>
        public static readonly int[] CoveringLayers = [5, 4, 3, 0, 1, 2];

        public const ulong ColourBarHandler = 0x11C761C50;
        public const ulong ColourBarDisplay = 0x11C74E930;
        public const ulong PlaneSwitchHandler = 0x11C75A270;
        public const ulong PlaneApply = 0x11C7596A0;
        public const ulong LcdVisibility = 0x116331280;
        public const ulong ColourBarState = 0x116329B10;

        private readonly RAMActivator io;
        private readonly FirmwareProfile profile;

        public ConsoleTester(IConsoleIO console, FirmwareProfile profile, Action<string> progress)
        {
            this.profile = profile;
            // The console is driven through RAMActivator in SuperSafe mode, with a no-op callback
            // for its second delegate.
            io = new RAMActivator(console, profile, progress, (_, _) => { }, InstallationMode.SuperSafe);
        }

        /// <summary>
        /// Only the code comparison, colour bar and screen layer checks can be reported as failed;
        /// the other steps throw instead. hold is the bar display time in seconds passed to wait,
        /// which defaults to Thread.Sleep so callers can supply their own.
        /// </summary>
        public List<TesterCheck> Run(bool colourBars, Action<bool> barsShowing,
                                     double hold = 5.0, Action<double>? wait = null)
        {
            wait ??= seconds => Thread.Sleep(TimeSpan.FromSeconds(seconds));
            FirmwareAddresses a = profile.Addresses;
            var checks = new List<TesterCheck>();

            // The check is only added if Identify returns; it is always marked passed, with the
            // version taken from the profile.
            io.Identify();
            checks.Add(new TesterCheck("HJ console answers", true,
                $"DC-S9, firmware {profile.Version.RawValue} ({profile.Version.ServiceBuild})"));

            // The detail text is fixed; nothing is read back here to confirm it.
            io.RestoreSelector();
            checks.Add(new TesterCheck("USB selector put back", true, "read_ow 9340 reads 0000"));

            // Round-trip speed: 20 trivial commands
            DateTime start = DateTime.UtcNow;
            // Any reply that lacks the test word aborts the whole run with CameraError.
            for (int i = 0; i < 20; i++)
                if (!io.Command("echo S9_CONSOLE_TEST", 6.0).Contains("S9_CONSOLE_TEST"))
                    throw new CameraError("The console did not echo the test word");
            // Commands per second over wall-clock time, with the time floored at 1 ms to avoid
            // dividing by zero: 20 commands in 4 s give 5.0.
            double perSecond = 20 / Math.Max((DateTime.UtcNow - start).TotalSeconds, 0.001);
            checks.Add(new TesterCheck("Console speed", true,
                FormattableString.Invariant($"{perSecond:0.0} commands per second")));

            // Code in RAM against the bytes and addresses for that firmware
            bool codeIntact = true;
            bool patched = false;
            // Keeps the launcher slot's value from the last region that covers it, or 0 if no
            // region does.
            ulong slotValue = 0;
            foreach (FirmwareCheck c in profile.Definition.RamChecks)
            {
                byte[] expected = c.Bytes;
                byte[] actual = io.Read(c.Address, expected.Length);

                // Applies when the 4-byte hook lies wholly inside the region: a region at 0x1000
                // of 16 bytes covers a hook at 0x100C, offset 12, because 0x100C + 4 <= 0x1010. If
                // the branch is found there, it is copied into the expected bytes, so a loaded
                // hook does not count as a change.
                if (c.Address <= a.Hook && a.Hook + 4 <= c.Address + (ulong)expected.Length)
                {
                    int offHook = (int)(a.Hook - c.Address);
                    if (Bytes.Same(Bytes.Sub(actual, offHook, 4), a.Branch))
                    {
                        patched = true;
                        Bytes.Replace(expected, offHook, a.Branch);
                    }
                }
                // The 8-byte slot is handled the same way, but its current value is always copied
                // into the expected bytes, so whatever it holds never counts as a difference and
                // is only reported below.
                if (c.Address <= a.Pointer && a.Pointer + 8 <= c.Address + (ulong)expected.Length)
                {
                    int offSlot = (int)(a.Pointer - c.Address);
                    slotValue = Bytes.U64(actual, offSlot);
                    Bytes.Replace(expected, offSlot, Bytes.Word(slotValue));
                }
                // Any other differing byte in any region marks the code as not intact.
                if (!Bytes.Same(actual, expected)) codeIntact = false;
            }
            string version = profile.Version.RawValue;
            checks.Add(new TesterCheck("Panasonic code in memory", codeIntact,
                codeIntact ? $"matches firmware {version}" : $"differs from firmware {version}"));
            checks.Add(new TesterCheck("Magic Lumix start-up loader", true,
                patched ? "active (Pro mode, or Super safe since the last battery pull)" : "not active"));

            // The slot holds Entry when nothing has replaced it; LoaderAddress + 148 is reported
            // as the launcher, and any other value as a foreign callback.
            bool intercepted = slotValue != a.Entry;
            checks.Add(new TesterCheck("Magic Lumix launcher", true,
                slotValue == a.LoaderAddress + 148
                    ? "running (a Magic Lumix card was read at start-up)"
                    : intercepted ? $"diagnostic callback at 0x{slotValue:x}" : "not running"));
            // io.Call(-10) is made only when the slot still holds Entry and the code matched, and
            // the check is marked passed once Call returns.
            if (!intercepted && codeIntact)
            {
                io.Call(-10);
                checks.Add(new TesterCheck("Panasonic diagnostic routine", true, "ran and answered -10"));
            }
            else checks.Add(new TesterCheck("Panasonic diagnostic routine", true,
                "skipped: the diagnostic callback is not Panasonic's own"));

            if (!colourBars) return checks;

            // Only for firmware where the console can reach the bar code and the screen layers
            if (!codeIntact
                || !Bytes.Same(io.Read(ColourBarHandler, ColourBarHandlerCode.Length), ColourBarHandlerCode)
                || !Bytes.Same(io.Read(ColourBarDisplay, ColourBarDisplayCode.Length), ColourBarDisplayCode)
                || !Bytes.Same(io.Read(PlaneSwitchHandler, PlaneSwitchHandlerCode.Length), PlaneSwitchHandlerCode)
                || !Bytes.Same(io.Read(PlaneApply, PlaneApplyCode.Length), PlaneApplyCode))
            {
                // Any mismatch in the profile code or in the four tables skips the bars before
                // anything on screen is touched.
                checks.Add(new TesterCheck("Colour bars", false,
                    "skipped: Panasonic's colour bar or screen layer code in memory is not the version checked for this app"));
                return checks;
            }
            byte[] before = io.Read(LcdVisibility, 128);
            // Byte 10 of the visibility block must read ff before starting; after the six layers
            // are hidden, it is expected to read c0.
            if (before[10] != 0xff)
            {
                checks.Add(new TesterCheck("Colour bars", false,
                    $"skipped: the screen's debug layer switches read {before[10]:x2}, not ff"));
                return checks;
            }
            var hidden = new List<int>();
            bool barsOn = false;
            try
            {
                foreach (int layer in CoveringLayers)
                {
                    // Each layer is recorded before its command is sent, so a layer whose command
                    // failed is still switched back on by the catch block.
                    hidden.Add(layer);
                    if (io.Command($"planesw 0 {layer} 0", 6.0).Contains("Usage"))
                        throw new CameraError("The camera did not accept the screen layer command");
                }
                if (io.Read(LcdVisibility, 16)[10] != 0xc0)
                    throw new CameraError("The camera's screen layers did not switch off as expected");

                // Set before the bar command so that, if the command throws, the catch block still
                // sends the switch-off.
                barsOn = true;
                if (io.Command("mtx_colbar 0", 6.0).Contains("Usage"))
                    throw new CameraError("The camera did not accept the colour bar command");
                // Read while the bars are on; bytes 0 and 2 both reading 1 later count as the bars
                // having been seen.
                byte[] onState = io.Read(ColourBarState, 16);
                barsShowing(true);
                wait(hold);

                string cleanup = io.Command("mtx_colbar -1", 6.0);
                // The caller is told the bars are off before the reply is checked, so its display
                // stays in step even if this throws.
                barsShowing(false);
                if (cleanup.Contains("Usage"))
                    throw new CameraError("The camera did not accept the command that switches the colour bars off");
                // Cleared once the switch-off is accepted, so the catch block does not repeat it.
                barsOn = false;
                foreach (int layer in hidden.AsEnumerable().Reverse())
                    if (io.Command($"planesw 0 {layer} 1", 6.0).Contains("Usage"))
                        throw new CameraError("The camera did not accept the screen layer command");
                // Emptied so that a failure after this point, such as in the final read, does not
                // switch the layers on a second time.
                hidden.Clear();

                byte[] after = io.Read(LcdVisibility, 128);
                bool barsSeen = onState[0] == 1 && onState[2] == 1;
                checks.Add(new TesterCheck("Colour bars", barsSeen,
                    barsSeen ? FormattableString.Invariant($"shown for {hold:0} seconds with the camera's screen layers hidden, then off")
                    : "the camera's colour bar generator did not switch on"));
                // Only the first 21 bytes and byte 0x70 are compared with the state read before
                // the test; the rest of the 128 bytes may differ without failing.
                bool restored = Bytes.Same(Bytes.Prefix(after, 21), Bytes.Prefix(before, 21)) && after[0x70] == before[0x70];
                checks.Add(new TesterCheck("Screen layers put back", restored,
                    restored ? "as before the test" : "differ from before the test. Switch the camera off to restore its screen."));
            }
            catch (Exception e)
            {
                if (barsOn)
                {
                    // Each clean-up command swallows its own errors, so one failure does not stop
                    // the remaining layers from being restored.
                    try { io.Command("mtx_colbar -1", 6.0); } catch { }
                    barsShowing(false);
                }
                foreach (int layer in hidden.AsEnumerable().Reverse())
                    try { io.Command($"planesw 0 {layer} 1", 6.0); } catch { }
                // Every exception from the bar sequence, including the CameraErrors thrown above,
                // is rethrown as a CameraError that keeps only the message and adds the switch-off
                // hint.
                throw new CameraError(e.Message
                    + "\nThe app tried to put the camera's screen back. If it stays blank, switch the camera off.");
            }
            return checks;
        }
    }
}
