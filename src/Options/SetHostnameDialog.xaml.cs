/*
 * A modal dialog that stores the typed text as Hostname and closes with true on OK or false on
 * Cancel. Callers read Hostname only after a true result.
 */
using System.Windows;
using System.Windows.Controls;

namespace SmartNodeOps.Options;

public partial class SetHostnameDialog
{
    public SetHostnameDialog()
    {
        InitializeComponent();
    }

    public string? Hostname { get; set; }

    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
        Hostname = HostnameTextBox.Text;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
