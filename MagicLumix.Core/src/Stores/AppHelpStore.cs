/*
 * Holds the text behind the Help page: the help text bundled with the app at once, replaced by the
 * server's text when AppHelpService reads one. A failed read keeps the bundled text.
 */
namespace MagicLumix.Core.Stores;

public sealed class AppHelpStore : Observable
{
	string text = AppHelp.Bundled();

	public AppHelpStore() : this(new AppHelpService().Text) { }

	internal AppHelpStore(Func<Task<string>> server) => _ = Load(server);

	public string Text { get => text; private set { text = value; Notify(); } }

	async Task Load(Func<Task<string>> server)
	{
		try { Text = await server(); }
		catch { }
	}
}
