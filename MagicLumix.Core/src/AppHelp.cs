/*
 * Fetches a help text over HTTP, checks its JSON envelope and splits the text into heading,
 * paragraph and list blocks. AppHelpService.Text downloads at most 262,144 bytes and rejects a
 * non-200 status or a final address that fails the host check. It then hands the bytes to Decode,
 * which repeats the size limit and checks schema, product tag, revision and text length. Bundled
 * returns a packaged copy, or an empty string on any failure, and Blocks parses text from either
 * source.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace MagicLumix.Core;

public static class AppHelp
{
    public static readonly Uri Url = new("https://www.torbeto.example/magic-lumix/provisioning/app-help");
    public const int MaxLength = 20_000;

    public abstract record Block;
    public sealed record Heading(string Text) : Block;
    public sealed record Paragraph(string Text) : Block;
    public sealed record ListBlock(string[] Items) : Block;

    /// <summary>
    /// A blank line closes the open paragraph or list, "# " starts a heading, "- " adds a list item
    /// and any other line extends the paragraph. For example, "Intro\nmore\n- a\n- b\n# Next" gives
    /// Paragraph("Intro\nmore"), ListBlock(["a","b"]) and Heading("Next").
    /// </summary>
    public static List<Block> Blocks(string text)
    {
        var blocks = new List<Block>();
        var paragraph = new List<string>();
        var items = new List<string>();

        // At most one of the two buffers holds lines at a time, because switching between list and
        // paragraph flushes first, so the emit order here never reorders content.
        void Flush()
        {
            if (paragraph.Count > 0)
            {
                blocks.Add(new Paragraph(string.Join("\n", paragraph)));
                paragraph.Clear();
            }
            if (items.Count > 0)
            {
                blocks.Add(new ListBlock(items.ToArray()));
                items.Clear();
            }
        }

        // Line breaks are normalised first because the trim below strips only spaces and tabs, so
        // a trailing carriage return would otherwise stay in the text.
        foreach (var rawLine in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.Trim(' ', '\t');
            if (line.Length == 0)
            {
                Flush();
                continue;
            }
            // Only a hash followed by a space makes a heading; "#" alone or "##x" falls through as
            // paragraph text.
            if (line.StartsWith("# "))
            {
                Flush();
                blocks.Add(new Heading(line[2..].Trim(' ', '\t')));
                continue;
            }
            if (line.StartsWith("- "))
            {
                if (paragraph.Count > 0) Flush();
                items.Add(line[2..].Trim(' ', '\t'));
                continue;
            }
            if (items.Count > 0) Flush();
            paragraph.Add(line);
        }
        Flush();
        return blocks;
    }

    public static string Bundled()
    {
        try
        {
            return Bytes.Text(BundledData.Read("app-help.txt"));
        }
        catch
        {
            return "";
        }
    }

    internal static string Decode(byte[] data)
    {
        // The limit matches the download cap in AppHelpService, so bytes from other callers get
        // the same bound.
        if (data.Length > 262_144) throw new CameraError("Help page is too large", false);
        var response = JsonSerializer.Deserialize<Response>(data, ProvisioningService.Options)
            ?? throw new CameraError("Unexpected help page", false);
        // The text limit counts characters, not bytes, and a null or empty text is rejected along
        // with a schema other than 1 or a negative revision.
        if (response.Schema != 1 || response.Product != "magic-lumix-help" ||
            response.Revision < 0 || response.Text is not { Length: > 0 } text || text.Length > MaxLength)
            throw new CameraError("Unexpected help page", false);
        return response.Text;
    }

    private sealed record Response(int Schema, string Product, int Revision, string Text);
}

public sealed class AppHelpService
{
    private readonly HttpClient client = TORBETO.Client(TimeSpan.FromSeconds(30));

    public async Task<string> Text()
    {
        var (statusCode, finalUri, data) = await TORBETO.Get(client, AppHelp.Url, 262_144);
        if (statusCode != HttpStatusCode.OK || !TORBETO.TrustedUrl(finalUri))
            throw new CameraError("Could not read the help page", false);
        return AppHelp.Decode(data);
    }
}
