/*
 * Reads files embedded in this assembly as manifest resources, looked up by exact resource name.
 */
using System.Reflection;

namespace MagicLumix.Core;

public static class BundledData
{
    private static readonly Assembly Assembly = typeof(BundledData).Assembly;
    /// <summary>True if an embedded resource with this name is bundled in this build.</summary>
    public static bool Exists(string name) => Assembly.GetManifestResourceInfo(name) is not null;
    /// <summary>
    /// Copies the whole resource into memory; a missing name raises CameraError.
    /// </summary>
    public static byte[] Read(string name)
    {
        using var stream = Assembly.GetManifestResourceStream(name) ?? throw new CameraError("Missing bundled file: " + name);
        using var output = new MemoryStream(); stream.CopyTo(output); return output.ToArray();
    }
}
