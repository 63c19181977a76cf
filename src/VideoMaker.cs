using System.Text.Json.Nodes;

namespace SelnoLor;

internal sealed class VideoMaker
{
    internal static readonly VideoMaker Shared = new();
    internal Action<JsonObject>? OnEvent;
    internal JsonObject Thumbs(string theme, string cover) => new();
    internal bool Still(JsonObject o, string path) => false;
    internal void Make(JsonObject o, string path) { }
    internal void Cancel() { }
}
