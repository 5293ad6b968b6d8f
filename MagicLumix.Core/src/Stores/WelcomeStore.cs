/*
 * Holds the state behind the Welcome page: the welcome page and the feature lists of the free and
 * Pro columns. The page bundled with the app is shown at once; the server's page for this version
 * and build replaces it when WelcomeService has one, and the server's feature list (names with
 * descriptions) replaces the bundled page's bare names. Any failure keeps what is shown.
 */
namespace MagicLumix.Core.Stores;

public sealed class WelcomeStore : Observable
{
	WelcomePage? page;
	WelcomeFeatures? features;

	public WelcomeStore() : this(new WelcomeService()) { }

	WelcomeStore(WelcomeService service)
		: this(() => service.Page(UpdateStore.InstalledVersion, UpdateStore.InstalledBuild), service.Features) { }

	internal WelcomeStore(Func<Task<WelcomePage?>> serverPage, Func<Task<WelcomeFeatures>> serverFeatures)
	{
		try { page = WelcomePage.Bundled(); }
		catch { }
		_ = Load(serverPage, serverFeatures);
	}

	public WelcomePage? Page { get => page; private set { page = value; Notify(); } }
	public WelcomeFeatureItem[] Free => features?.Free ?? Items(Page?.Free);
	/// <summary>The Pro version has the Basic features as well as its own, each listed once.</summary>
	public WelcomeFeatureItem[] ProColumn => (features is { } f ? [.. f.BasicList, .. f.Pro] : Items([.. Page?.BasicList ?? [], .. Page?.ProList ?? []]))
		.DistinctBy(i => i.Name).ToArray();

	static WelcomeFeatureItem[] Items(string[]? names) => (names ?? []).Select(n => new WelcomeFeatureItem(n)).ToArray();

	async Task Load(Func<Task<WelcomePage?>> serverPage, Func<Task<WelcomeFeatures>> serverFeatures)
	{
		// Null means the server has no page for this build; the bundled one stays.
		try { if (await serverPage() is { } fetched) Page = fetched; }
		catch { }
		try { features = await serverFeatures(); Notify(); }
		catch { }
	}
}
