/*
 * Licence, update and card bundle rules of the Core stores: the free card needs the user's choice
 * and no pending key, a release is offered only when newer, and the bundled card passes its
 * manifest.
 */
using MagicLumix.Core;
using MagicLumix.Core.Stores;
using Xunit;

namespace MagicLumix.Tests;

public class StoresTests
{
	[Fact]
	public async Task FreeCardNeedsChoiceAndNoPendingKey()
	{
		var licensing = new LicensingStore(new Preferences(), null, null);
		Assert.False(licensing.CanPrepareCard);
		licensing.UseFree();
		Assert.True(licensing.CanPrepareCard);
		Assert.Equal(ReleaseSelection.Features, licensing.CardFeatures);
		Assert.Equal(1, licensing.AccessRevision);
		Assert.Null(await licensing.Card());
		licensing.KeyInput = "ML-1234";
		Assert.False(licensing.CanPrepareCard);
		// Choosing free features again drops the typed key that was not activated.
		licensing.UseFree();
		Assert.True(licensing.CanPrepareCard);
	}

	[Fact]
	public void ReleaseIsOfferedOnlyWhenNewer()
	{
		var release = new AppRelease(1, "magic-lumix-windows", "2.2.0", 220, "10.0.19041", "2025-12-01T12:00:00.000Z", "Notes",
			new AppRelease.DownloadFile("https://www.torbeto.example/magic-lumix/windows/MagicLumix-2.2.0-220.exe", 10, new string('a', 64)));
		Assert.True(new UpdateStore("2.1.9", 300, () => Task.FromResult(release)).Available);
		Assert.True(new UpdateStore("2.2", 219, () => Task.FromResult(release)).Available);
		var current = new UpdateStore("2.2.0", 220, () => Task.FromResult(release));
		Assert.False(current.Available);
		Assert.Equal("Magic Lumix is up to date.", current.Status);
		var offline = new UpdateStore("2.1.0", 210, () => Task.FromException<AppRelease>(new CameraError("Could not read TORBETO release notes")));
		Assert.False(offline.Available);
		Assert.Equal("Could not read TORBETO release notes", offline.Error);
	}

	[Fact]
	public void BundledCardPassesItsManifest()
	{
		var files = new CardBundle().Files;
		Assert.Equal(CardBundle.Names, files.Select(f => f.Name));
		Assert.Equal("S9AUTO.BIN", files[^1].Name);
	}
}
