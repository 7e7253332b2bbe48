/*
 * Modal prompt that shows who is asking for access, with the ID formatted by MainWindow, and keeps
 * the user's answer in Accepted once a button sets DialogResult.
 */
using System.Windows;

namespace BelvaTix.DesktopClient;

public partial class AccessRequestWindow : Window
{
    public AccessRequestWindow( string requesterId, string requesterName )
    {
        InitializeComponent();
        RequesterNameText.Text = requesterName;
        RequesterIdText.Text = "ID: " + MainWindow.FormatDeviceIdForSessionList( requesterId );
    }

    public bool Accepted { get; private set; }

    private void AcceptButton_Click( object sender, RoutedEventArgs e )
    {
        Accepted = true;
        // When the window was opened with ShowDialog, setting DialogResult closes it and makes
        // ShowDialog return this value.
        DialogResult = true;
    }

    private void RejectButton_Click( object sender, RoutedEventArgs e )
    {
        Accepted = false;
        DialogResult = false;
    }
}
