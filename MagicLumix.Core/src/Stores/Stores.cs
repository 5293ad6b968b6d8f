/*
 * Gives workspace sections their stored and displayed names, and gives app stores a shared change
 * event plus a dispatcher captured when each store is built.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using MagicLumix.Core.Windows;

namespace MagicLumix.Core.Stores;

public static class WorkspaceSectionText
{
	/// <summary>
	/// Any value not listed, including undefined ones, maps to "Updates".
	/// </summary>
	public static string RawValue(this WorkspaceSection s) => s switch { WorkspaceSection.Welcome => "Welcome", WorkspaceSection.ActivatePro => "Activate pro", WorkspaceSection.Card => "SD Card", WorkspaceSection.Activate => "Activate", WorkspaceSection.Tester => "Camera Tester", WorkspaceSection.Help => "Help", _ => "Updates" };
	public static string Title(this WorkspaceSection s) => s switch { WorkspaceSection.Card => "Step 1. Install on card", WorkspaceSection.Activate => "Step 2. Install on camera", _ => s.RawValue() };
	/// <summary>
	/// Matches RawValue exactly and case-sensitively; the nullable cast makes an unknown string
	/// return null instead of the first section.
	/// </summary>
	public static WorkspaceSection? Parse(string raw) => Enum.GetValues<WorkspaceSection>().Cast<WorkspaceSection?>().FirstOrDefault(s => s!.Value.RawValue() == raw);
}

/// One reactive base for the app stores. Changes are posted to the creating
/// thread's synchronization context, or run immediately when there is none.
public abstract class Observable
{
	public event Action? Changed;
	protected readonly Action<Action> Post;
	protected void Notify() => Changed?.Invoke();
	protected Observable()
	{
		// Captures the constructing thread's context once; Post queues onto it, or runs inline
		// when there was none. Notify invokes handlers directly on the calling thread.
		Post = SynchronizationContext.Current is { } context ? action => context.Post(_ => action(), null) : action => action();
	}
}
