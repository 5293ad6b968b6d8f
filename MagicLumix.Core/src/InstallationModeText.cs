/*
 * Extension methods give each install mode its stored key, title and description; Standard gets
 * its own texts, and any other mode value gets the super safe texts.
 */
namespace MagicLumix.Core;

public static class InstallationModeText
{
    public static string RawValue(this InstallationMode mode) => mode == InstallationMode.Standard ? "standard" : "superSafe";
    public static string Title(this InstallationMode mode) => mode == InstallationMode.Standard ? "Pro mode" : "Super safe mode";
    /// <summary>
    /// The Standard text describes a firmware write that persists until uninstalled; the other
    /// describes a mode that ends when the battery is removed.
    /// </summary>
    public static string Summary(this InstallationMode mode) => mode == InstallationMode.Standard
        ? "This mode makes a small firmware write and makes Magic Lumix persistent until uninstalled. This means you can swap batteries and leave the camera off for long periods without having to reactivate Magic Lumix via USB. Suitable for using Magic Lantern outside the house on longer shoots and for pro work."
        : "This mode does not modify the camera's firmware, it sticks with the on/off switch but won't stay around when the battery is removed. The camera returns to stock when you do that. Your camera settings aren't touched. Super safe mode is good for testing out compatibility and features at home, and can be reactivated anytime in the app via USB";
}
