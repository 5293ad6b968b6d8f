/*
 * Exception for camera and update failures, optionally flagging that recovery is needed.
 */
namespace MagicLumix.Core;

public sealed class CameraError : Exception
{
    public bool RequiresRecovery { get; }
    public CameraError(string message, bool requiresRecovery = false) : base(message) => RequiresRecovery = requiresRecovery;
}
