using System.Text.Json.Nodes;

namespace Solneno;

/// <summary>One slide: plain text, notes, whether it is hidden, and its
/// figure.</summary>
internal sealed record Slide(string Text, string Notes, bool Hidden, string Fig)
{
    /// <summary>
    /// Builds a fresh object each call with lowercase keys.
    /// </summary>
    public JsonObject Json() => new()
    {
        ["text"] = Text, ["notes"] = Notes, ["hidden"] = Hidden, ["fig"] = Fig,
    };
}

/// <summary>An open slide show: its title, index and the app holding it.</summary>
internal sealed record Show(string Title, int Index, string App = "powerpoint");
