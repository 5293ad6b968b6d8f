/*
 * Declares an immutable record pairing a link's label and URL with a note.
 */
namespace MagicLumix.Core;

public sealed record WelcomeLink(string Label, string Url, string Note);
