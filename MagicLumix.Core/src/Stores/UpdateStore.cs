/*
 * Holds the state behind the Updates page and the release notes. The installed version and build
 * are this program's file version (major.minor.patch and, as in WindowsUpdater.Verify, the fourth
 * part as build). Check reads the latest release from ReleaseService once at start and on request;
 * a release is available when AppRelease.IsNewer says it is newer and it names a download.
 * Install downloads it, has WindowsUpdater verify it and hand over to it, then ends this process
 * so the new one can take its place; Cancel stops a running download.
 */
using System.Reflection;

namespace MagicLumix.Core.Stores;

public sealed class UpdateStore : Observable
{
	static readonly Version Installed = InstalledFileVersion();
	public static string InstalledVersion => $"{Installed.Major}.{Installed.Minor}.{Math.Max(Installed.Build, 0)}";
	public static int InstalledBuild => Math.Max(Installed.Revision, 0);

	static Version InstalledFileVersion()
	{
		var assembly = Assembly.GetEntryAssembly() ?? typeof(UpdateStore).Assembly;
		return System.Version.TryParse(assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version, out var version)
			? version : assembly.GetName().Version ?? new Version(0, 0, 0, 0);
	}

	readonly Func<Task<AppRelease>> latest;
	readonly ReleaseService service = new();
	AppRelease? release;
	bool checking;
	bool installing;
	string status = "";
	string? error;
	CancellationTokenSource? cancel;

	public UpdateStore() : this(InstalledVersion, InstalledBuild, null) { }

	internal UpdateStore(string version, int build, Func<Task<AppRelease>>? latest)
	{
		Version = version;
		Build = build;
		this.latest = latest ?? service.Latest;
		_ = Check();
	}

	public string Version { get; }
	public int Build { get; }
	public AppRelease? Release { get => release; private set { release = value; Notify(); } }
	public bool Checking { get => checking; private set { checking = value; Notify(); } }
	public bool Installing { get => installing; private set { installing = value; Notify(); } }
	public string Status { get => status; private set { status = value; Notify(); } }
	public string? Error { get => error; private set { error = value; Notify(); } }
	public bool Available => Release is { Download: not null } r && r.IsNewer(Version, Build);

	public async Task Check()
	{
		if (Checking || Installing) return;
		Checking = true;
		Error = null;
		Status = "Checking TORBETO for updates…";
		try
		{
			Release = await latest();
			Status = Available ? $"Magic Lumix {Release.Version} (build {Release.Build}) is available." : "Magic Lumix is up to date.";
		}
		catch (Exception e)
		{
			Error = e.Message;
			Status = "Could not check for updates.";
		}
		finally { Checking = false; }
	}

	/// <summary>Held back while a camera or card job runs, as the Updates page shows.</summary>
	public async Task Install(ActivationStore activation)
	{
		if (!Available || Installing || Checking || activation.Busy || activation.WizardPresented || activation.MustFinishVerification
			|| activation.Phase == ActivationPhase.Active) return;
		var chosen = Release;
		using var source = new CancellationTokenSource();
		cancel = source;
		Installing = true;
		Error = null;
		try
		{
			Status = $"Downloading Magic Lumix {chosen.Version}…";
			var folder = Path.Combine(CardPreparation.DataRoot, "Updates");
			var file = await service.Download(chosen, folder, source.Token);
			source.Token.ThrowIfCancellationRequested();
			Status = "Checking the downloaded program…";
			var current = Environment.ProcessPath ?? throw new CameraError("Could not find this program");
			WindowsUpdater.Verify(file, current, chosen);
			WindowsUpdater.HandOver(file, current, Environment.ProcessId, Path.Combine(folder, "update.log"));
			Status = "Relaunching Magic Lumix…";
			// The new program waits for this process to end before it replaces it.
			Environment.Exit(0);
		}
		catch (OperationCanceledException) { Status = "Update cancelled."; }
		catch (Exception e)
		{
			Error = e.Message;
			Status = "The update was not installed.";
		}
		finally
		{
			cancel = null;
			Installing = false;
		}
	}

	public void Cancel() => cancel?.Cancel();
}
