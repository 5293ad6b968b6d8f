/*
 * The app's services against the vendor stand-in (stubs/VendorServer) started in this process: the
 * welcome page and features, the help text, the release feed, a licence key the server refuses,
 * and the stores' fallbacks once the stand-in is stopped. The test host trusts the stand-in's CA
 * through SSL_CERT_FILE (vendor.runsettings); the proxy is set as HttpClient.DefaultProxy while
 * these tests run, alone, so no other test reaches the stand-in.
 */
using System.Net;
using System.Text.Json.Nodes;
using MagicLumix.Core;
using MagicLumix.Core.Stores;
using MagicLumix.Stubs;
using Xunit;

namespace MagicLumix.Tests;

[CollectionDefinition("Vendor stand-in", DisableParallelization = true)]
public sealed class VendorCollection : ICollectionFixture<VendorFixture>;

public sealed class VendorFixture : IDisposable
{
	public readonly VendorServer Server = new(0, Path.GetFullPath(Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? "vendor-ca.pem"), VendorServer.DefaultData);
	readonly IWebProxy previous = HttpClient.DefaultProxy;
	public VendorFixture() => HttpClient.DefaultProxy = new WebProxy(Server.Proxy);
	public void Dispose() { HttpClient.DefaultProxy = previous; Server.Dispose(); }
	public static JsonNode Data(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(VendorServer.DefaultData, name)))!;
}

[Collection("Vendor stand-in")]
public class VendorServerTests(VendorFixture vendor)
{
	[Fact]
	public async Task WelcomeServiceReadsTheStandInPageAndFeatures()
	{
		var page = await new WelcomeService().Page("2.1", 7);
		Assert.Equal((string)VendorFixture.Data("welcome.json")["title"]!, page!.Title);
		var features = await new WelcomeService().Features();
		Assert.Equal(VendorFixture.Data("features.json")["pro"]!.AsArray().Select(f => (string)f!["name"]!), features.Pro.Select(f => f.Name));
	}

	[Fact]
	public async Task AppHelpServiceReadsTheStandInText()
	{
		var blocks = AppHelp.Blocks(await new AppHelpService().Text());
		var heading = File.ReadLines(Path.Combine(VendorServer.DefaultData, "app-help.txt")).First(l => l.StartsWith("# "))[2..];
		Assert.Equal(new AppHelp.Heading(heading), blocks[0]);
	}

	[Fact]
	public async Task ReleaseServiceReadsTheStandInRelease()
	{
		var release = await new ReleaseService().Latest();
		var version = (string)VendorFixture.Data("release.json")["version"]!;
		Assert.Equal(version, release.Version);
		Assert.True(release.IsNewer("2.1", 1));
		Assert.False(release.IsNewer(version, release.Build));
	}

	[Fact]
	public async Task LicenceKeyIsSentRefusedAndShownAsRefused()
	{
		var licensing = new LicensingStore(new Preferences(), true) { KeyInput = "ML-1234-5678-9ABC" };
		await licensing.Activate();
		Assert.Equal("This licence key was not accepted. Check the key and try again.", licensing.Error);
		Assert.Equal("free", licensing.Edition);
		Assert.False(licensing.IsFullVersion || licensing.IsPro || licensing.StandardModeAllowed || licensing.HasKey || licensing.CanPrepareCard);
		await Assert.ThrowsAsync<CameraError>(() => new ProvisioningService("2.1.0", 7).Card("ML-1234-5678-9ABC"));
	}

	[Fact]
	public async Task StoresKeepTheirFallbackWhenTheStandInIsStopped()
	{
		var ca = Path.GetTempFileName();
		var stopped = new VendorServer(0, ca, VendorServer.DefaultData);
		HttpClient.DefaultProxy = new WebProxy(stopped.Proxy);
		stopped.Dispose();
		try
		{
			var service = new WelcomeService();
			var (page, features, help) = (service.Page("2.1", 7), service.Features(), new AppHelpService().Text());
			var welcome = new WelcomeStore(() => page, () => features);
			var helpStore = new AppHelpStore(() => help);
			await Assert.ThrowsAsync<HttpRequestException>(() => help);
			Assert.Equal(AppHelp.Bundled(), helpStore.Text);
			await Assert.ThrowsAsync<HttpRequestException>(() => features);
			Assert.Equal(WelcomePage.Bundled().Title, welcome.Page?.Title);
			var updates = new UpdateStore("2.1.0", 7, null);
			while (updates.Checking) await Task.Delay(20);
			Assert.Null(updates.Release);
			Assert.Equal("Could not check for updates.", updates.Status);
			var licensing = new LicensingStore(new Preferences(), true) { KeyInput = "ML-1234-5678-9ABC" };
			await licensing.Activate();
			Assert.StartsWith("Could not reach the TORBETO licence server", licensing.Error);
		}
		finally { HttpClient.DefaultProxy = new WebProxy(vendor.Server.Proxy); File.Delete(ca); }
	}
}
