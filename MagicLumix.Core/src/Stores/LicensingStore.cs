/*
 * Holds the licence state behind the Activate pro page and card preparation. A key saved in
 * LicenseVault is checked with the licence server at start and on Refresh; a typed key is checked
 * by Activate and saved only once the server has accepted it. Until the server has granted a paid
 * edition in this session the edition is "free": a refused, unreadable or unreachable answer never
 * unlocks anything. The free card needs the user's choice (UseFree, remembered in Preferences) and
 * comes from the app's bundle, while a licensed card is downloaded through ProvisioningService.
 * AccessRevision counts every change of what the card would get, so ActivationStore can tell
 * whether a prepared card still matches.
 */
namespace MagicLumix.Core.Stores;

public sealed class LicensingStore : Observable
{
	/// <summary>Local test builds copy the bundled card and use no licence keys.</summary>
	public static bool BundledOnly => ReleaseSelection.LocalTest;
	const string FreeChosenKey = "magicLumix.freeFeaturesChosen";
	readonly Preferences preferences;
	/// <summary>Null when the store was made without a service: nothing can then be checked or downloaded.</summary>
	readonly Func<string, Task<LicenceState>>? check;
	readonly Func<string, Task<ProvisionedCard>>? download;
	string? savedKey;
	string keyInput = "";
	bool freeChosen;
	bool busy;
	string status = "";
	string? error;
	LicenceState? state;
	int accessRevision;

	public LicensingStore(Preferences preferences, bool createService)
		: this(preferences, createService ? new ProvisioningService(UpdateStore.InstalledVersion, UpdateStore.InstalledBuild) : null) { }

	LicensingStore(Preferences preferences, ProvisioningService? service)
		: this(preferences, service is null ? null : service.Check, service is null ? null : service.Card) { }

	internal LicensingStore(Preferences preferences, Func<string, Task<LicenceState>>? check, Func<string, Task<ProvisionedCard>>? download)
	{
		this.preferences = preferences;
		this.check = check;
		this.download = download;
		freeChosen = preferences.Bool(FreeChosenKey);
		try { savedKey = LicenseVault.Read(); }
		catch (Exception e) { error = e.Message; }
		if (check != null && savedKey != null && !BundledOnly) _ = Refresh();
	}

	public string KeyInput { get => keyInput; set { keyInput = value; Notify(); } }
	public bool Busy { get => busy; private set { busy = value; Notify(); } }
	public string Status { get => status; private set { status = value; Notify(); } }
	public string? Error { get => error; private set { error = value; Notify(); } }
	/// <summary>What the server granted in this session; null means the free edition.</summary>
	public LicenceState? State { get => state; private set { state = value; Notify(); } }
	public int AccessRevision { get => accessRevision; private set { accessRevision = value; Notify(); } }

	public bool HasKey => savedKey != null;
	/// <summary>A typed key that differs from the saved one and has not been activated.</summary>
	public bool HasPendingKey => KeyInput.Trim().Length > 0 && KeyInput.Trim() != savedKey;
	public string Edition => State?.Edition ?? "free";
	public string EditionTitle => Edition.Length > 0 ? char.ToUpperInvariant(Edition[0]) + Edition[1..] : Edition;
	public bool IsFullVersion => State != null;
	public bool IsPro => Edition == "pro";
	public string? XpanMode => State?.XpanMode;
	/// <summary>Pro mode installation needs a Pro licence granted by the server.</summary>
	public bool StandardModeAllowed => BundledOnly || IsPro;
	/// <summary>Tester and local test builds have nothing to choose; elsewhere the free choice or a licence.</summary>
	public bool AccessConfirmed => BundledOnly || ReleaseSelection.Tester || IsFullVersion || freeChosen;
	public string[] CardFeatures => !AccessConfirmed ? [] : IsFullVersion ? State.Features : ReleaseSelection.Features;
	public string[] CardFeatureLabels => CardFeatures.Select(f => ReleaseSelection.DisplayName(f, XpanMode)).ToArray();
	public bool CanPrepareCard => !Busy && AccessConfirmed && !HasPendingKey && CardFeatures.Length > 0;

	public void UseFree()
	{
		if (Busy) return;
		freeChosen = true;
		preferences.Set(FreeChosenKey, true);
		if (HasPendingKey) KeyInput = "";
		Error = null;
		Status = "Free version selected. Your SD card gets the free features.";
		AccessRevision++;
	}

	public async Task Activate()
	{
		if (Busy || !HasPendingKey || BundledOnly) return;
		var key = KeyInput.Trim();
		if (check == null) { Error = "The licence server is not available."; return; }
		Busy = true;
		Error = null;
		Status = "Checking licence key…";
		try
		{
			var granted = await check(key);
			// Saved only after the server accepted it; a failing save leaves the edition as it was.
			LicenseVault.Save(key);
			savedKey = key;
			KeyInput = "";
			State = granted;
			AccessRevision++;
			Status = EditionTitle + " version activated.";
		}
		catch (Exception e)
		{
			Error = e.Message;
			Status = "The licence key was not activated.";
		}
		finally { Busy = false; }
	}

	/// <summary>Checks the saved key again; any failure returns to the free edition.</summary>
	public async Task Refresh()
	{
		if (Busy || savedKey == null || check == null || BundledOnly) return;
		Busy = true;
		Error = null;
		Status = "Checking licence…";
		var before = State;
		try
		{
			State = await check(savedKey);
			Status = EditionTitle + " licence confirmed.";
		}
		catch (Exception e)
		{
			State = null;
			Error = e.Message;
			Status = "The saved licence could not be confirmed.";
		}
		finally
		{
			if (!Grants(before, State)) AccessRevision++;
			Busy = false;
		}
	}

	/// <summary>Same edition, features and XPan mode, so a confirmed licence keeps a prepared card current.</summary>
	static bool Grants(LicenceState? a, LicenceState? b) => a == null || b == null ? a == b
		: a.Edition == b.Edition && a.Features.SequenceEqual(b.Features) && a.XpanMode == b.XpanMode;

	/// <summary>
	/// Null means the bundled free card. A licensed card is downloaded and verified here; failures
	/// are raised to the caller before anything is written.
	/// </summary>
	public async Task<ProvisionedCard?> Card()
	{
		if (BundledOnly || ReleaseSelection.Tester || !IsFullVersion) return null;
		if (download == null || savedKey == null) throw new CameraError("The licence server is not available.");
		Status = "Downloading your " + EditionTitle + " features…";
		var card = await download(savedKey);
		Status = EditionTitle + " features downloaded and verified.";
		return card;
	}
}
