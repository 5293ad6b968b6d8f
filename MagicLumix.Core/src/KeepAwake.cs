/*
 * Holds off system sleep on Windows by setting the calling thread's execution state in Begin and
 * resetting it to continuous-only in Dispose; on other systems both steps do nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace MagicLumix.Core
{
    /// <summary>Keeps the computer awake for the length of a scope and lets it sleep normally again afterwards.
    /// Windows sets the execution state per thread and clears it when the thread exits, so the scope must
    /// start and finish on the same thread. Elsewhere this does nothing.</summary>
    internal sealed class KeepAwake : IDisposable
    {
        private const uint Continuous = 0x80000000;
        private const uint SystemRequired = 0x00000001;

        /// <summary>
        /// True only on Windows when the call in Begin returned non-zero, so Dispose resets the
        /// state only after it was actually set.
        /// </summary>
        private readonly bool active;

        private KeepAwake(bool active) => this.active = active;

        /// <summary>Starts keeping the computer awake until the returned object is disposed.</summary>
        public static KeepAwake Begin() =>
            !OperatingSystem.IsWindows() ? new KeepAwake(false)
                : new KeepAwake(SetThreadExecutionState(Continuous | SystemRequired) != 0);

        public void Dispose()
        {
            if (active) SetThreadExecutionState(Continuous);
        }

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);
    }
}
