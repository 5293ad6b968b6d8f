/*
 * Decodes and checks the welcome page and the feature list, read from bundled data or fetched over
 * HTTP. Each decoder refuses more than 32768 bytes before deserializing with the shared
 * provisioning options. It then checks schema, text lengths, list counts and links, and throws
 * CameraError on any mismatch. WelcomeService fetches with a 65536-byte limit and checks the final
 * URL with TORBETO.TrustedUrl. For the page it also matches the envelope's version and build to
 * the request before validating the inner page.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace MagicLumix.Core;

public sealed record WelcomePage(
    int Schema,
    string Title,
    string Intro,
    string[] Free,
    string[] Basic,
    string[] Pro,
    string[] Full,
    WelcomeLink[] Links,
    string Footer)
{
    public static readonly string[] LinkHosts = ["patreon.com", "www.patreon.com", "torbeto.com", "www.torbeto.com"];
    public string[] BasicList => Basic ?? [];
    /// <summary>
    /// When Pro is null, Full is used, so a page carrying only Full still validates.
    /// </summary>
    public string[] ProList => Pro ?? Full ?? [];

    public static WelcomePage Decode(byte[] data)
    {
        if (data.Length > 32768) throw new CameraError("Welcome page is too large", false);
        var page = JsonSerializer.Deserialize<WelcomePage>(data, ProvisioningService.Options) ?? throw new CameraError("Unexpected welcome page", false);
        page.Validate();
        return page;
    }

    internal void Validate()
    {
        bool LinkOk(WelcomeLink l)
        {
            var labelLength = l.Label.Length; if (labelLength < 1 || labelLength > 80 || l.Note.Length > 300 || !Uri.TryCreate(l.Url, UriKind.Absolute, out var u) || u.Scheme != "https" || !LinkHosts.Contains(u.Host.ToLowerInvariant()) || !string.IsNullOrEmpty(u.UserInfo) || !u.IsDefaultPort || l.Url.Contains(":443")) return false;
            return true;
        }
        // Free and ProList need one to twelve entries, while Basic may be empty or missing. There
        // must be one to three links.
        if (Schema != 1 || !(Title.Length is >= 1 and <= 120) || Intro.Length > 1200 || !WelcomeFeatures.Valid(Free) || !WelcomeFeatures.Valid(ProList) || !WelcomeFeatures.Valid(BasicList, 0) || !(Links.Length is >= 1 and <= 3) || Footer.Length > 600 || !Links.All(LinkOk))
            throw new CameraError("Unexpected welcome page", false);
    }

    public static WelcomePage Bundled() => Decode(BundledData.Read("welcome.json"));
}

public sealed record WelcomeFeatureItem(string Name, string Description = "");
public sealed record WelcomeFeatures(int Schema, string Product, WelcomeFeatureItem[] Free, WelcomeFeatureItem[] Pro, WelcomeFeatureItem[] Basic)
{
    public WelcomeFeatureItem[] BasicList => Basic ?? [];
    /// <summary>
    /// Entries must number between least and 12, and each must be 1 to 200 characters long.
    /// </summary>
    internal static bool Valid(string[] list, int least = 1) => list.Length >= least && list.Length <= 12 && list.All(x => { var n = x.Length; return n >= 1 && n <= 200; });
    /// <summary>
    /// Only the names go through the string check. A null description counts as empty.
    /// </summary>
    static bool Valid(WelcomeFeatureItem[] list, int least = 1) => Valid((from i in list select i.Name).ToArray(), least) && list.All(i => (i.Description ?? "").Length <= 300);

    public static WelcomeFeatures Decode(byte[] data)
    {
        if (data.Length > 32768) throw new CameraError("Feature list is too large", false);
        var d = JsonSerializer.Deserialize<WelcomeFeatures>(data, ProvisioningService.Options) ?? throw new CameraError("Unexpected feature list", false);
        // Null descriptions become "" so callers never see null there. A missing Basic stays null,
        // and BasicList covers that case.
        var f = d with
        {
            Free = (from i in d.Free select i with { Description = i.Description ?? "" }).ToArray(),
            Pro = (from i in d.Pro select i with { Description = i.Description ?? "" }).ToArray(),
            Basic = d.Basic?.Select(i => i with { Description = i.Description ?? "" }).ToArray()
        };
        if (f.Schema != 1 || f.Product != "magic-lumix-features" || !Valid(f.Free) || !Valid(f.Pro) || !Valid(f.BasicList, 0)) throw new CameraError("Unexpected feature list", false);
        return f;
    }
}

public sealed class WelcomeService
{
    public static readonly Uri FeaturesUrl = new("https://www.torbeto.example/magic-lumix/provisioning/features");
    readonly HttpClient client = TORBETO.Client(TimeSpan.FromSeconds(30));

    public static Uri Url(string version, int build)
    {
        // Runs on the version before it goes into the URL path. Its result is not used.
        AppRelease.VersionParts(version);
        if (build <= 0) throw new CameraError("Invalid installer build", false);
        return new Uri($"https://www.torbeto.example/magic-lumix/provisioning/welcome/{version}/{build}");
    }

    public async Task<WelcomeFeatures> Features()
    {
        var (status, url, data) = await TORBETO.Get(client, FeaturesUrl, 65536);
        if (status != System.Net.HttpStatusCode.OK || !TORBETO.TrustedUrl(url)) throw new CameraError("Could not read the feature list", false);
        return WelcomeFeatures.Decode(data);
    }

    public async Task<WelcomePage?> Page(string version, int build)
    {
        var (status, url, data) = await TORBETO.Get(client, Url(version, build), 65536);
        // The trust check comes before the status check, so a 404 from an untrusted final URL
        // throws instead of returning null.
        if (!TORBETO.TrustedUrl(url)) throw new CameraError("Could not read the welcome page", false);
        // Null means the server has no welcome page for this version and build.
        if (status == System.Net.HttpStatusCode.NotFound) return null;
        if (status != System.Net.HttpStatusCode.OK) throw new CameraError("Could not read the welcome page", false);
        var r = JsonSerializer.Deserialize<Response>(data, ProvisioningService.Options) ?? throw new CameraError("Unexpected welcome page", false);
        // The envelope must echo the requested version and build exactly, so a page for build 7 is
        // rejected when build 8 was asked for.
        if (r.Schema != 1 || r.Product != "magic-lumix-welcome" || r.Version != version || r.Build != build) throw new CameraError("Unexpected welcome page", false);
        r.Page.Validate();
        return r.Page;
    }

    sealed record Response(int Schema, string Product, string Version, int Build, WelcomePage Page);
}
