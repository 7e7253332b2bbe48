using System.Windows;

namespace BelvaTix.DesktopClient;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }
}
