using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace BelvaTix.DesktopClient;

public partial class MainWindow : Window
{
    private static readonly string ConfigPath = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ), "BelvaTix", "config.json" );
    private static readonly JsonSerializerOptions ConfigJsonOptions = new() { WriteIndented = true };

    private ClientConfig _config = new();
    private WinForms.NotifyIcon? _tray;
    private bool _exiting;

    public MainWindow()
    {
        InitializeComponent();
        LoadConfig();
        OwnIdText.Text = FormatDeviceIdForSessionList( _config.DeviceId );
        if ( AppRuntime.IsSystemAgent )
        {
            return;
        }
        DataContext = _config;
        RefreshSessions();
        _tray = new WinForms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "BelvaTix", ContextMenuStrip = new WinForms.ContextMenuStrip() };
        _tray.ContextMenuStrip.Items.Add( "Открыть", null, ( _, _ ) => ShowFromTray() );
        _tray.ContextMenuStrip.Items.Add( "Выход", null, ( _, _ ) =>
        {
            _exiting = true;
            Close();
        } );
        _tray.DoubleClick += ( _, _ ) => ShowFromTray();
        IsVisibleChanged += ( _, _ ) => UpdateTray();
        UpdateTray();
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

    protected override void OnClosing( CancelEventArgs e )
    {
        if ( _config.MinimizeToTray && !_exiting )
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing( e );
    }

    protected override void OnClosed( EventArgs e )
    {
        _tray?.Dispose();
        base.OnClosed( e );
    }

    private void Setting_Changed( object sender, RoutedEventArgs e )
    {
        SaveConfig();
        using var run = Registry.CurrentUser.CreateSubKey( @"Software\Microsoft\Windows\CurrentVersion\Run" );
        if ( _config.StartWithWindows )
        {
            run.SetValue( "BelvaTix", $"\"{Environment.ProcessPath}\"" );
        }
        else
        {
            run.DeleteValue( "BelvaTix", false );
        }
        UpdateTray();
    }

    private void SetPassword_Click( object sender, RoutedEventArgs e )
    {
        if ( AccessPasswordBox.Password.Length == 0 )
        {
            SetStatus( "Введите пароль доступа." );
            return;
        }
        _config.Password = PasswordSecret.Create( AccessPasswordBox.Password );
        AccessPasswordBox.Clear();
        SaveConfig();
        SetStatus( "Пароль доступа сохранён." );
    }

    private void UpdateTray()
    {
        if ( _tray is not null )
        {
            _tray.Visible = _config.AlwaysShowTrayIcon || !IsVisible;
        }
    }

    private void RefreshSessions() => SessionsList.ItemsSource = _config.SavedSessions.Concat( _config.RecentSessions ).Select( SessionListItem.From ).ToList();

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
