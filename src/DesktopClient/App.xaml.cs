/*
 * Keeps one interactive instance and one system agent per machine, each guarded by its own global
 * mutex. When a second interactive instance starts, it sends a byte over a named pipe and exits.
 * The first instance listens on that pipe and brings its window back from the tray. Agent mode
 * runs MainWindow headless, with no splash screen and no pipe listener. OnExit stops the listener
 * and releases the mutex only if this process acquired it.
 */
using System.IO.Pipes;
using System.Windows;
using System.Runtime.InteropServices;

namespace BelvaTix.DesktopClient;

public partial class App : Application
{
    private const string SingleInstanceMutexName = "Global\\BelvaTix.DesktopClient.SingleInstance";
    private const string SingleInstancePipeName = "BelvaTix.DesktopClient.SingleInstance";

    private Mutex? _singleInstanceMutex;
    private CancellationTokenSource? _pipeCancellation;
    private bool _ownsSingleInstanceMutex;

    private async void Application_Startup( object sender, StartupEventArgs e )
    {
        // Runs before any window exists, so the process-wide DPI mode applies to every window.
        DpiAwareness.Enable();
        AppRuntime.IsSystemAgent = e.Args.Any( x => string.Equals( x, "--system-agent", StringComparison.OrdinalIgnoreCase ) );
        // Separate names let an agent and an interactive instance run side by side, while the
        // "Global\" prefix limits each to one per machine across sessions.
        var mutexName = AppRuntime.IsSystemAgent ? "Global\\BelvaTix.DesktopClient.SystemAgent" : SingleInstanceMutexName;
        // With initiallyOwned true, ownership is taken only when the mutex is new, so createdNew
        // also records whether this process must release it later.
        _singleInstanceMutex = new Mutex( true, mutexName, out var createdNew );
        _ownsSingleInstanceMutex = createdNew;
        if ( !createdNew )
        {
            if ( !AppRuntime.IsSystemAgent )
            {
                // Only a duplicate interactive instance asks the running one to show itself; a
                // duplicate agent just exits.
                await NotifyExistingInstance();
            }
            Shutdown();
            return;
        }

        // Keeps the app alive while there is no main window: for the whole run of the headless
        // agent, and during the splash period.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        if ( AppRuntime.IsSystemAgent )
        {
            var agentWindow = new MainWindow();
            MainWindow = agentWindow;
            await agentWindow.StartHeadlessAgent();
            return;
        }
        _pipeCancellation = new CancellationTokenSource();
        _ = Task.Run( () => ListenForActivation( _pipeCancellation.Token ) );
        var splash = new SplashWindow();
        splash.Show();
        await Task.Delay( 2000 );
        var mainWindow = new MainWindow();
        MainWindow = mainWindow;
        mainWindow.Show();
        splash.Close();
        // From here on, closing the main window ends the application.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
    }

    protected override void OnExit( ExitEventArgs e )
    {
        _pipeCancellation?.Cancel();
        _pipeCancellation?.Dispose();
        if ( _ownsSingleInstanceMutex )
        {
            // ReleaseMutex may only be called by the owner, so a process that found the mutex
            // already taken skips it.
            _singleInstanceMutex?.ReleaseMutex();
        }
        _singleInstanceMutex?.Dispose();
        base.OnExit( e );
    }

    /// <summary>
    /// Serves one pipe connection at a time (max instances 1). Each connection is treated as an
    /// activation request, and its data is never read. Cancellation ends the loop, and other errors
    /// retry after 500 ms.
    /// </summary>
    private async Task ListenForActivation( CancellationToken cancellationToken )
    {
        while ( !cancellationToken.IsCancellationRequested )
        {
            try
            {
                var pipe = new NamedPipeServerStream( SingleInstancePipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous );
                try
                {
                    await pipe.WaitForConnectionAsync( cancellationToken );
                    // Window access has to happen on the UI thread, so the call is marshalled
                    // through the Dispatcher.
                    Dispatcher.Invoke( ShowMainWindow );
                }
                finally
                {
                    await pipe.DisposeAsync();
                }
            }
            catch ( OperationCanceledException )
            {
                break;
            }
            catch
            {
                await Task.Delay( 500, cancellationToken );
            }
        }
    }

    private static async Task NotifyExistingInstance()
    {
        try
        {
            // Connects to the local machine (".") and writes one byte. Any failure, including no
            // listener within 2 seconds, is ignored, because this instance shuts down either way.
            var pipe = new NamedPipeClientStream( ".", SingleInstancePipeName, PipeDirection.Out, PipeOptions.Asynchronous );
            try
            {
                using var cancellation = new CancellationTokenSource( TimeSpan.FromSeconds( 2 ) );
                await pipe.ConnectAsync( cancellation.Token );
                await pipe.WriteAsync( new byte[] { 1 }, cancellation.Token );
            }
            finally
            {
                await pipe.DisposeAsync();
            }
        }
        catch
        {
        }
    }

    private void ShowMainWindow()
    {
        // WPF assigns the first window created, the splash, to MainWindow. An activation during
        // the splash delay therefore fails this type check and does nothing.
        if ( MainWindow is MainWindow window )
        {
            window.ShowFromTray();
        }
    }
}

internal static class DpiAwareness
{
    private static readonly IntPtr DpiAwarenessContextPerMonitorAwareV2 = new( -4 );
    private static readonly IntPtr DpiAwarenessContextPerMonitorAware = new( -3 );

    [DllImport( "user32.dll" )]
    private static extern bool SetProcessDpiAwarenessContext( IntPtr dpiContext );

    /// <summary>
    /// Tries per-monitor v2 and falls back to v1 if the call returns false. If the API is missing
    /// entirely, the exception is swallowed and the default DPI mode stays.
    /// </summary>
    public static void Enable()
    {
        try
        {
            if ( SetProcessDpiAwarenessContext( DpiAwarenessContextPerMonitorAwareV2 ) )
            {
                return;
            }
            SetProcessDpiAwarenessContext( DpiAwarenessContextPerMonitorAware );
        }
        catch
        {
        }
    }
}

internal static class AppRuntime
{
    /// <summary>
    /// Set once at startup from a case-insensitive "--system-agent" argument.
    /// </summary>
    public static bool IsSystemAgent { get; set; }
}
