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
    private RelayConnection? _relay;
    private readonly Dictionary<string, string> _nonces = new();
    private string? _streamViewerId;
    private CancellationTokenSource? _streamCancellation;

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
        if ( _config.AutoConnectServer )
        {
            _ = RunConnection();
        }
    }

    public static string FormatDeviceIdForSessionList( string deviceId ) =>
        string.Join( " ", deviceId.Replace( " ", "" ).Chunk( 3 ).Select( x => new string( x ) ) );

    public async Task StartHeadlessAgent()
    {
        while ( true )
        {
            LoadConfig();
            await RunConnection();
            await Task.Delay( 5000 );
        }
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

    private async void ConnectServer_Click( object sender, RoutedEventArgs e ) => await RunConnection();

    private async Task RunConnection()
    {
        if ( _relay is not null )
        {
            return;
        }
        using var relay = _relay = new RelayConnection();
        try
        {
            SetStatus( "Подключение к серверу..." );
            await relay.Connect( _config.ServerUrl, _config.DeviceId, _config.RelayToken );
            SetStatus( "Подключено к серверу." );
            await relay.Receive( HandleMessage, HandleFrame );
            SetStatus( "Отключено от сервера." );
        }
        catch ( Exception ex )
        {
            SetStatus( "Нет связи с сервером: " + ex.Message );
        }
        finally
        {
            _relay = null;
            StopStreaming();
        }
    }

    private async Task Send( RelayMessage message )
    {
        try
        {
            await ( _relay ?? throw new InvalidOperationException( "нет подключения к серверу." ) ).Send( message );
        }
        catch ( Exception ex )
        {
            SetStatus( "Сообщение не отправлено: " + ex.Message );
        }
    }

    private async Task HandleMessage( RelayMessage message )
    {
        var sourceId = message.SourceId ?? "";
        switch ( message.Type )
        {
            case "access-request" when message.UsePassword && _config.AllowPasswordAccess && _config.Password is not null:
                _nonces[ sourceId ] = PasswordSecret.CreateNonce();
                await Send( new RelayMessage { Type = "password-challenge", TargetId = sourceId, Salt = _config.Password.Salt, Iterations = _config.Password.Iterations, Nonce = _nonces[ sourceId ] } );
                break;
            case "access-request" when _config.AllowPromptAccess && !AppRuntime.IsSystemAgent:
                _ = Dispatcher.InvokeAsync( async () =>
                {
                    var dialog = new AccessRequestWindow( sourceId, message.SourceName ?? "" );
                    dialog.ShowDialog();
                    await Answer( sourceId, dialog.Accepted );
                } );
                break;
            case "access-request":
                await Answer( sourceId, false );
                break;
            case "password-proof":
                await Answer( sourceId, _nonces.Remove( sourceId, out var nonce ) && _config.Password?.VerifyProof( nonce, message.Proof ?? "" ) == true );
                break;
            case "disconnect" when sourceId == _streamViewerId:
                StopStreaming();
                SetStatus( "Трансляция экрана завершена." );
                break;
            case "error":
                SetStatus( message.Message ?? "" );
                break;
        }
    }

    private void HandleFrame( byte[] frame )
    {
    }

    private async Task Answer( string viewerId, bool accepted )
    {
        await Send( new RelayMessage { Type = accepted ? "access-accepted" : "access-rejected", TargetId = viewerId, SourceName = Environment.MachineName } );
        if ( !accepted || _relay is not { } relay )
        {
            return;
        }
        StopStreaming();
        _streamViewerId = viewerId;
        _streamCancellation = new CancellationTokenSource();
        var token = _streamCancellation.Token;
        _ = Task.Run( () => StreamScreen( relay, viewerId, token ) );
        SetStatus( "Трансляция экрана для " + FormatDeviceIdForSessionList( viewerId ) );
    }

    private async Task StreamScreen( RelayConnection relay, string viewerId, CancellationToken token )
    {
        try
        {
            H264ScreenStreamer? streamer = null;
            try
            {
                streamer = new H264ScreenStreamer( chunk => relay.SendVideo( viewerId, Environment.MachineName, streamer!.Width, streamer.Height, chunk ), _ => Task.CompletedTask );
                using ( streamer )
                {
                    await streamer.Run( token );
                }
            }
            catch ( VideoStreamException )
            {
                var size = NativeScreen.PrimaryBounds();
                using var encoder = new VideoEncoder( size.Width, size.Height, chunk => relay.SendVideo( viewerId, Environment.MachineName, size.Width, size.Height, chunk ) );
                while ( !token.IsCancellationRequested )
                {
                    encoder.WriteFrame( NativeScreen.Capture().BgraBytes );
                    await Task.Delay( 50 );
                }
            }
        }
        catch ( Exception ex )
        {
            SetStatus( "Трансляция экрана остановлена: " + ex.Message );
        }
    }

    private void StopStreaming()
    {
        _streamCancellation?.Cancel();
        _streamCancellation = null;
        _streamViewerId = null;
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
