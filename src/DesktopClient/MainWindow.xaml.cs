using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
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
    private PendingPasswordRequest? _pending;
    private string? _viewedHostId;
    private Window? _viewer;
    private Image? _viewerImage;
    private VideoDecoder? _decoder;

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
            case "password-challenge" when _pending is not null && sourceId == _pending.RemoteId:
                await Send( new RelayMessage { Type = "password-proof", TargetId = sourceId, Nonce = message.Nonce, Proof = PasswordSecret.CreateProof( _pending.Password, message.Salt ?? "", message.Iterations, message.Nonce ?? "" ) } );
                break;
            case "access-accepted" when _pending is not null && sourceId == _pending.RemoteId:
                RememberSession( _pending, message.SourceName ?? "" );
                _pending = null;
                OpenViewer( sourceId, message.SourceName ?? "" );
                break;
            case "access-rejected":
                SetStatus( "Доступ отклонён." );
                break;
            case "clipboard" when message.Clipboard is not null && ( sourceId == _viewedHostId || sourceId == _streamViewerId ):
                SetStatus( "Получен буфер обмена: " + ClipboardBridge.Apply( message.Clipboard ) );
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

    private void HandleFrame( byte[] data )
    {
        if ( !BinaryFrameProtocol.TryRead( data, out var header, out var payload ) || header.Type != "video" || header.SourceId != _viewedHostId )
        {
            return;
        }
        _decoder ??= new VideoDecoder( header.Width, header.Height, frame => Dispatcher.InvokeAsync( () => DrawFrame( frame ) ) );
        _decoder.Write( payload );
    }

    private void DrawFrame( RawScreenFrame frame )
    {
        if ( _viewerImage is null )
        {
            return;
        }
        var bitmap = _viewerImage.Source as WriteableBitmap ?? new WriteableBitmap( frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null );
        bitmap.WritePixels( new Int32Rect( 0, 0, frame.Width, frame.Height ), frame.BgraBytes, frame.Width * 4, 0 );
        _viewerImage.Source = bitmap;
    }

    private async void Connect_Click( object sender, RoutedEventArgs e ) =>
        await ConnectTo( RemoteIdBox.Text, RemotePasswordBox.Password, RememberPasswordBox.IsChecked == true );

    private async void SessionsList_MouseDoubleClick( object sender, MouseButtonEventArgs e )
    {
        if ( SessionsList.SelectedItem is not SessionListItem item )
        {
            return;
        }
        var saved = _config.SavedSessions.FirstOrDefault( x => x.DeviceId == item.DeviceId && x.ProtectedPassword.Length > 0 );
        var password = "";
        try
        {
            password = saved is null ? "" : Encoding.UTF8.GetString( ProtectedData.Unprotect( Convert.FromBase64String( saved.ProtectedPassword ), null, DataProtectionScope.CurrentUser ) );
        }
        catch ( CryptographicException )
        {
            saved = null;
        }
        await ConnectTo( item.DeviceId, password, saved is not null );
    }

    private async void SendClipboard_Click( object sender, RoutedEventArgs e )
    {
        var peerId = _viewedHostId ?? _streamViewerId;
        if ( peerId is null )
        {
            SetStatus( "Нет активного сеанса для передачи буфера обмена." );
            return;
        }
        try
        {
            var payload = ClipboardBridge.Capture();
            SetStatus( "Отправлен буфер обмена: " + ClipboardBridge.Describe( payload ) );
            await Send( new RelayMessage { Type = "clipboard", TargetId = peerId, Clipboard = payload } );
        }
        catch ( InvalidOperationException ex )
        {
            SetStatus( ex.Message );
        }
    }

    private async Task ConnectTo( string remoteId, string password, bool rememberPassword )
    {
        remoteId = remoteId.Replace( " ", "" );
        if ( remoteId.Length == 0 )
        {
            SetStatus( "Введите ID удалённого компьютера." );
            return;
        }
        _viewer?.Close();
        _pending = new PendingPasswordRequest( remoteId, password, rememberPassword );
        SetStatus( "Запрос доступа к " + FormatDeviceIdForSessionList( remoteId ) + "..." );
        await Send( new RelayMessage { Type = "access-request", TargetId = remoteId, SourceName = Environment.MachineName, UsePassword = password.Length > 0 } );
    }

    private void RememberSession( PendingPasswordRequest request, string name )
    {
        var now = DateTimeOffset.UtcNow;
        _config.RecentSessions.RemoveAll( x => x.DeviceId == request.RemoteId );
        _config.RecentSessions.Insert( 0, new RemoteSessionInfo { DeviceId = request.RemoteId, Name = name, LastConnectedAtUtc = now } );
        if ( request.RememberPassword )
        {
            var protectedPassword = ProtectedData.Protect( Encoding.UTF8.GetBytes( request.Password ), null, DataProtectionScope.CurrentUser );
            _config.SavedSessions.RemoveAll( x => x.DeviceId == request.RemoteId );
            _config.SavedSessions.Insert( 0, new RemoteSessionInfo { DeviceId = request.RemoteId, Name = name, LastConnectedAtUtc = now, ProtectedPassword = Convert.ToBase64String( protectedPassword ) } );
        }
        SaveConfig();
        RefreshSessions();
    }

    private void OpenViewer( string hostId, string name )
    {
        var viewer = _viewer = new Window { Title = $"{name} ({FormatDeviceIdForSessionList( hostId )})", Width = 1280, Height = 760, Content = _viewerImage = new Image() };
        _viewedHostId = hostId;
        viewer.Closed += async ( _, _ ) =>
        {
            _viewer = null;
            _viewerImage = null;
            _viewedHostId = null;
            _decoder?.Dispose();
            _decoder = null;
            await Send( new RelayMessage { Type = "disconnect", TargetId = hostId } );
        };
        viewer.Show();
        SetStatus( "Подключено к " + FormatDeviceIdForSessionList( hostId ) );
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
