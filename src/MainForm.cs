namespace SelnoLor;

internal sealed class MainForm : Form
{
    internal int ExitCode;
    internal Engines Engines = new("{}");
    internal MainForm(string? file) { }
    internal void Dropped(string path) { }
    internal void ConfigureVoice() { }
}
