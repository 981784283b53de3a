using System.Collections.Concurrent;

namespace codelanguage;

/// <summary>
/// Represents a connected client with their variables, output buffer, and per-client state.
/// </summary>
public class ClientState
{
    public string Id { get; set; } = "";
    public Dictionary<string, CraftValue> Vars { get; set; } = new();
    public ConcurrentQueue<string> OutputQueue { get; } = new();
    public int? ViewSize { get; set; } = 7;
    public string Perspective { get; set; } = "mob";
    public string? CurrentBrowser { get; set; }
    public Dictionary<string, string> Screen { get; set; } = new(); // per-client screen items
    public string? Eye { get; set; }
}
