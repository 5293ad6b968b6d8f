/*
 * Holds one replaceable listener for console text. Emit reads it under the lock but invokes it
 * outside the lock, so a handler may itself call Observe.
 */
namespace MagicLumix.Core;

public sealed class ConsoleFeed
{
    private readonly object gate = new();
    private Action<string>? handler;
    public void Observe(Action<string>? handler) { lock (gate) this.handler = handler; }
    public void Emit(string text)
    {
        Action<string>? current;
        lock (gate) current = handler;
        current?.Invoke(text);
    }
    public static readonly ConsoleFeed Shared = new();
}
