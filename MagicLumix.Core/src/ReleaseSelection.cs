/*
 * What this build of the app is: a release build (neither tester nor local test), the features of
 * the free card bundled with it, the program files that card holds (ProvisioningPackage.Programs
 * order, S9AUTO.BIN last), the SHA-256 of the bundled card manifest, the words telling how to open
 * the launcher on the camera, and the display name of each feature.
 */
namespace MagicLumix.Core;

public static class ReleaseSelection
{
	/// <summary>A tester build installs the free card in Super safe mode only and uses no licence key.</summary>
	public static bool Tester => false;
	/// <summary>A local test build copies the bundled card and uses no licence key.</summary>
	public static bool LocalTest => false;
	/// <summary>The features of the bundled free card, in the canonical order.</summary>
	public static string[] Features => ["QUAKE", "CARD BENCHMARK"];
	public static string[] ProgramNames => ProvisioningPackage.Programs(Features);
	/// <summary>SHA-256 of Resources/card-manifest.json, byte for byte.</summary>
	public const string ManifestSHA256 = "62e88b4fab6052676206e755f2190d863f729b212ee6c70f1cbe0058493b3e0e";
	public static string FeatureSummary => string.Join(", ", Features.Select(f => DisplayName(f, null)));
	public const string LaunchInstruction = "Press Q to open the Magic Lumix launcher.";

	/// <summary>
	/// An unknown feature keeps its own name; XPAN carries the licence's XPan mode when it has one,
	/// e.g. "XPan (65:24)".
	/// </summary>
	public static string DisplayName(string feature, string? xpanMode) => feature switch
	{
		"QUAKE" => "Quake",
		"RAW VIDEO" => "Raw video",
		"CARD BENCHMARK" => "Card benchmark",
		"XPAN" => xpanMode is { Length: > 0 } ? "XPan (" + xpanMode + ")" : "XPan",
		"3K48 SOURCE TRACE" => "3K48 source trace",
		"3K48 MOV CHECK" => "3K48 MOV check",
		"FILMIC MODE" => "Filmic mode",
		_ => feature,
	};
}
