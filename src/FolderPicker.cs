using System.Windows.Forms;

static class FolderPicker
{
    // FolderBrowserDialog has no place for an OK label in .NET Framework 4.8, so okLabel goes unused.
    internal static string Pick(IWin32Window owner, string start, string title, string okLabel)
    {
        using (var dialog = new FolderBrowserDialog { SelectedPath = start, Description = title })
            return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.SelectedPath : null;
    }
}
