/*
 * Asks the vendor's licence server about a licence key and fetches the card files it licenses.
 * Check posts the key with this app's version and build to the licence address and returns what
 * the server grants (edition, features, features not available now, XPan mode). Card posts it to
 * the package address for a provisioning package, downloads every file the package lists from its
 * download folder and hands all of it to ProvisionedCard, which checks each byte. A key the server
 * refuses (403 or 404) raises CameraError; nothing here makes or accepts a key by itself. Options
 * are the JSON options every vendor-server decoder shares (camel-case names).
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace MagicLumix.Core;

/// <summary>A saved key, shown only by its last four characters.</summary>
public sealed record SavedLicense(string Suffix);

public sealed record LicenceState(SavedLicense License, string Edition, string[] Features, string[] MissingFeatures, string? XpanMode);

public sealed class ProvisioningService(string version, int build)
{
	public static JsonSerializerOptions Options => Json.Options;
	/// <summary>Next to the other provisioning addresses, e.g. .../magic-lumix/provisioning/licence.</summary>
	public static readonly Uri LicenceUrl = new(AppHelp.Url, "licence"), PackageUrl = new(AppHelp.Url, "package");
	static readonly string[] Editions = ["basic", "pro"];
	readonly HttpClient client = TORBETO.Client(TimeSpan.FromMinutes(10));

	sealed record LicenceResponse(int Schema, string Product, string Edition, string[] Features, string[] MissingFeatures, string? XpanMode);

	public async Task<LicenceState> Check(string key)
	{
		var r = JsonSerializer.Deserialize<LicenceResponse>(await Post(LicenceUrl, key, 16_384), Options)
			?? throw new CameraError("Unexpected licence answer");
		// Only a paid edition with at least one feature counts; the free edition needs no answer.
		if (r.Schema != 1 || r.Product != "magic-lumix-licence" || !Editions.Contains(r.Edition) || r.Features is not { Length: > 0 and <= 16 } ||
			!r.Features.All(f => f.Length is >= 1 and <= 40) || r.XpanMode is { Length: > 40 })
			throw new CameraError("Unexpected licence answer");
		return new LicenceState(new SavedLicense(key.Length > 4 ? key[^4..] : key), r.Edition, r.Features, r.MissingFeatures ?? [], r.XpanMode);
	}

	public async Task<ProvisionedCard> Card(string key)
	{
		var package = JsonSerializer.Deserialize<ProvisioningPackage>(await Post(PackageUrl, key, 262_144), Options)
			?? throw new CameraError("Invalid customer feature bundle");
		package.Validate();
		var data = new Dictionary<string, byte[]>();
		foreach (var file in package.Files)
		{
			var address = new Uri(new Uri(package.DownloadBaseURL), Uri.EscapeDataString(file.Name) + "?token=" + package.Token);
			var (status, final, bytes) = await Get(address, file.Bytes);
			if (status != HttpStatusCode.OK || !TORBETO.TrustedUrl(final)) throw new CameraError(file.Name + " could not be downloaded");
			data[file.Name] = bytes;
		}
		return new ProvisionedCard(package, data);
	}

	async Task<(HttpStatusCode, Uri, byte[])> Get(Uri address, int limit)
	{
		try { return await TORBETO.Get(client, address, limit); }
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { throw Unreachable(); }
	}

	async Task<byte[]> Post(Uri url, string key, int limit)
	{
		using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(Json.Sorted(new { key, version, build })) };
		request.Content.Headers.ContentType = new("application/json");
		HttpResponseMessage response;
		try { response = await client.SendAsync(request).ConfigureAwait(false); }
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { throw Unreachable(); }
		using (response)
		{
			var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
			if (!TORBETO.TrustedUrl(response.RequestMessage?.RequestUri)) throw Unreachable();
			if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
				throw new CameraError("This licence key was not accepted. Check the key and try again.");
			if (response.StatusCode != HttpStatusCode.OK || bytes.Length > limit) throw Unreachable();
			return bytes;
		}
	}

	static CameraError Unreachable() => new("Could not reach the TORBETO licence server. An internet connection is needed.");
}
