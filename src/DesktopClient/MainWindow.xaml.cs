using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace BelvaTix.DesktopClient;

public partial class MainWindow : Window
{
    private static readonly string ConfigPath = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ), "BelvaTix", "config.json" );
    private static readonly JsonSerializerOptions ConfigJsonOptions = new() { WriteIndented = true };

    private ClientConfig _config = new();

    public MainWindow()
    {
        InitializeComponent();
        LoadConfig();
        OwnIdText.Text = FormatDeviceIdForSessionList( _config.DeviceId );
    }

    public static string FormatDeviceIdForSessionList( string deviceId ) =>
        string.Join( " ", deviceId.Replace( " ", "" ).Chunk( 3 ).Select( x => new string( x ) ) );

    public Task StartHeadlessAgent()
    {
        LoadConfig();
        return Task.CompletedTask;
    }

    public void ShowFromTray()
    {
        Show();
        if ( WindowState == WindowState.Minimized )
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    private void LoadConfig()
    {
        _config = File.Exists( ConfigPath ) ? JsonSerializer.Deserialize<ClientConfig>( File.ReadAllText( ConfigPath ) ) ?? new() : new();
        if ( string.IsNullOrWhiteSpace( _config.DeviceId ) )
        {
            _config.DeviceId = string.Concat( Enumerable.Range( 0, 9 ).Select( _ => RandomNumberGenerator.GetInt32( 10 ) ) );
            SaveConfig();
        }
    }

    private void SaveConfig()
    {
        Directory.CreateDirectory( Path.GetDirectoryName( ConfigPath )! );
        File.WriteAllText( ConfigPath, JsonSerializer.Serialize( _config, ConfigJsonOptions ) );
    }

    private void SetStatus( string text ) => Dispatcher.InvokeAsync( () => StatusText.Text = text );
}
