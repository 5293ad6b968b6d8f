/*
 * Stand-in part: the answers of the stand-in vendor server, built on each request from the files in
 * its data folder, in the JSON shapes the app's decoders read (camel-case names):
 *   GET /magic-lumix/provisioning/features                   features.json in its envelope
 *   GET /magic-lumix/provisioning/welcome/{version}/{build}  welcome.json in an envelope echoing
 *                                                            the version and build asked for
 *   GET /magic-lumix/provisioning/app-help                   app-help.txt ("Revision: N" first line)
 *   GET /magic-lumix/windows/latest.json                     release.json plus the installer's
 *                                                            address, size and SHA-256
 *   GET /magic-lumix/windows/MagicLumix-{version}-{build}.exe  the installer file release.json names
 *   POST /magic-lumix/provisioning/licence, .../package      always 403: this stand-in knows no
 *   GET  /magic-lumix/provisioning/files/...                 licence key or download token, and
 *                                                            refuses as the vendor does an unknown one
 * Anything else is 404.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MagicLumix.Stubs;

sealed class Site(string data)
{
	const string Root = "/magic-lumix/";
	const string Json = "application/json", Text = "text/plain; charset=utf-8";
	static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

	public (int Status, string Type, byte[] Body) Answer(string method, string target, byte[] body)
	{
		var path = target.Split('?')[0];
		if (Licence(path)) return Refused(method, path, body);
		if (method is not ("GET" or "HEAD")) return (405, Text, Encoding.UTF8.GetBytes("Method not allowed\n"));
		if (path == Root + "provisioning/features") return Ok(Features());
		if (Regex.Match(path, @"^/magic-lumix/provisioning/welcome/(\d+\.\d+(?:\.\d+)?)/([1-9]\d{0,8})$") is { Success: true } m)
			return Ok(Welcome(m.Groups[1].Value, int.Parse(m.Groups[2].Value)));
		if (path == Root + "provisioning/app-help") return Ok(Help());
		if (path == Root + "windows/latest.json") return Ok(Release());
		if (path == InstallerPath(Read("release.json"))) return (200, "application/octet-stream", File.ReadAllBytes(Installer(Read("release.json"))));
		return (404, Text, Encoding.UTF8.GetBytes("Not found\n"));
	}

	static (int, string, byte[]) Ok(JsonObject o) => (200, Json, Encoding.UTF8.GetBytes(o.ToJsonString(Options)));

	JsonObject Read(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(data, name)))!.AsObject();

	JsonObject Features()
	{
		var f = Read("features.json");
		return new JsonObject { ["schema"] = 1, ["product"] = "magic-lumix-features", ["free"] = f["free"]?.DeepClone(), ["pro"] = f["pro"]?.DeepClone(), ["basic"] = f["basic"]?.DeepClone() };
	}

	JsonObject Welcome(string version, int build)
	{
		var page = Read("welcome.json");
		page.Insert(0, "schema", 1);
		return new JsonObject { ["schema"] = 1, ["product"] = "magic-lumix-welcome", ["version"] = version, ["build"] = build, ["page"] = page };
	}

	JsonObject Help()
	{
		// A first line "Revision: N" gives the revision and is not part of the text.
		var text = File.ReadAllText(Path.Combine(data, "app-help.txt")).Replace("\r\n", "\n");
		var lines = text.Split('\n', 2);
		var numbered = lines[0].StartsWith("Revision:");
		return new JsonObject
		{
			["schema"] = 1, ["product"] = "magic-lumix-help", ["revision"] = numbered ? int.Parse(lines[0]["Revision:".Length..].Trim()) : 0,
			["text"] = (numbered ? lines.ElementAtOrDefault(1) ?? "" : text).Trim('\n')
		};
	}

	JsonObject Release()
	{
		var r = Read("release.json");
		var bytes = File.ReadAllBytes(Installer(r));
		return new JsonObject
		{
			["schema"] = 1, ["product"] = "magic-lumix-windows", ["version"] = (string?)r["version"], ["build"] = (int?)r["build"],
			["minimumWindows"] = (string?)r["minimumWindows"], ["publishedAt"] = (string?)r["publishedAt"], ["releaseNotes"] = (string?)r["releaseNotes"],
			["download"] = new JsonObject { ["url"] = "https://www.torbeto.example" + InstallerPath(r), ["bytes"] = bytes.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)) }
		};
	}

	string Installer(JsonObject release) => Path.Combine(data, (string)release["installer"]!);
	static string InstallerPath(JsonObject release) => $"{Root}windows/MagicLumix-{release["version"]}-{release["build"]}.exe";

	static bool Licence(string path) => path is Root + "provisioning/licence" or Root + "provisioning/package" || path.StartsWith(Root + "provisioning/files/");

	/// <summary>
	/// A licence or package request (POST of {"build","key","version"}) is looked up among the keys
	/// this stand-in knows, which are none, so it gets 403 as an unknown key does; a file download
	/// gets 403 as its token is unknown. A request that is not of that form gets 400.
	/// </summary>
	static (int, string, byte[]) Refused(string method, string path, byte[] request)
	{
		string? key = null;
		if (!path.StartsWith(Root + "provisioning/files/"))
		{
			try { key = method == "POST" ? (string?)JsonNode.Parse(request)?["key"] : null; } catch (JsonException) { }
			if (string.IsNullOrWhiteSpace(key)) return (400, Json, Encoding.UTF8.GetBytes("{\"error\":\"bad request\"}"));
		}
		var answer = new JsonObject { ["error"] = key == null ? "unknown download token" : "unknown licence key" };
		return (403, Json, Encoding.UTF8.GetBytes(answer.ToJsonString()));
	}
}
