namespace MagicLumix.Core
{
    /// <summary>A file written to the camera's card: its name and its bytes.</summary>
    public sealed record CardFile(string Name, byte[] Data);
}
