using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PostFor.Services;
using Velopack;

namespace PostFor;

public partial class App : Application
{
    private const string InstanceMutexName = @"Local\PostFor.Instance";
    private const string ActivateEventName = @"Local\PostFor.Activate";

    private static EventWaitHandle? _activateEvent;
    private readonly ManualResetEvent _stopActivationListener = new(false);
    private Thread? _activationListener;
    // Kept in a field captured on the UI thread: Application.MainWindow cannot be read from the
    // activation listener's thread.
    private MainWindow? _mainWindow;

    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack must run first: during install, update and uninstall it handles its own
        // arguments here and ends the process.
        VelopackApp.Build().Run();

        // A development build gets its own names, so it does not just bring the installed copy
        // to the front.
        var suffix = AppRuntimeMode.IsDevelopment ? ".Dev" : "";
        using var instanceMutex = new Mutex(false, InstanceMutexName + suffix);
        bool ownsInstance;
        try
        {
            ownsInstance = instanceMutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner ended without releasing it; the mutex now belongs to this process.
            ownsInstance = true;
        }

        using var activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName + suffix);
        if (!ownsInstance)
        {
            // A second start only signals the first one, which restores its window, and creates
            // no WPF objects.
            LogBootstrap("App: ya hay una instancia abierta; se solicita mostrarla.");
            activateEvent.Set();
            return 0;
        }

        _activateEvent = activateEvent;
        try
        {
            var app = new App();
            app.InitializeComponent();
            return app.Run();
        }
        finally
        {
            instanceMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Start-up trace written to PostFor's daily log. Safe from any thread and never throws, so it
    /// can be used before MainWindow has its own log paths.
    /// </summary>
    public static void LogBootstrap(string message)
    {
        try
        {
            AppLogger.Default.Write("[Bootstrap] " + message);
        }
        catch
        {
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        LogBootstrap("App: inicio de PostFor.");
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        SessionEnding += App_SessionEnding;

        MainWindow window;
        try
        {
            window = new MainWindow();
        }
        catch (Exception ex)
        {
            LogBootstrap("App: no se pudo crear la ventana principal: " + ex);
            EnqueueSafely(ex, "app_startup", "MainWindow", "error");
            MessageBox.Show(
                "PostFor no pudo iniciarse. El diagnóstico quedó guardado localmente.",
                "PostFor",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // Set explicitly: WPF would otherwise take the first window created, which could be a
        // dialog. The window must be shown, because its Loaded handler runs the post-start work.
        _mainWindow = window;
        MainWindow = window;
        window.Show();
        StartActivationListener(window);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _stopActivationListener.Set();
        _activationListener?.Join(TimeSpan.FromSeconds(2));
        LogBootstrap($"App: salida, código {e.ApplicationExitCode}.");
        base.OnExit(e);
    }

    private void StartActivationListener(MainWindow window)
    {
        if (_activateEvent is null)
        {
            return;
        }

        var activateEvent = _activateEvent;
        _activationListener = new Thread(() =>
        {
            var handles = new WaitHandle[] { activateEvent, _stopActivationListener };
            while (true)
            {
                try
                {
                    if (WaitHandle.WaitAny(handles) != 0)
                    {
                        return;
                    }

                    LogBootstrap("App: otra ejecución pidió mostrar la ventana.");
                    // RestoreFromBackground re-posts itself to the UI thread.
                    window.RestoreFromBackground();
                }
                catch (Exception ex)
                {
                    LogBootstrap("App: no se pudo mostrar la ventana desde otra ejecución: " + ex.Message);
                    if (ex is ObjectDisposedException)
                    {
                        return;
                    }
                }
            }
        })
        {
            IsBackground = true,
            Name = "PostFor activation listener"
        };
        _activationListener.Start();
    }

    private void App_SessionEnding(object sender, SessionEndingCancelEventArgs e)
    {
        // At log-off the close must pass through instead of being turned into a hide to the tray;
        // the session end is not cancelled.
        LogBootstrap($"App: fin de sesión de Windows ({e.ReasonSessionEnding}).");
        _mainWindow?.PrepareForSystemExit();
    }

    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        EnqueueSafely(e.Exception, "unhandled_ui", "dispatcher", "error");
        LogBootstrap("App: error de interfaz recuperado: " + e.Exception);
        e.Handled = true;
        _mainWindow?.NotifyRecoveredUiError("Se recuperó un error de la interfaz. El diagnóstico quedó guardado.");
    }

    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // The process ends after this; the report is sent on the next start.
        if (e.ExceptionObject is Exception exception)
        {
            EnqueueSafely(exception, "unhandled_domain", "appdomain", "fatal");
        }

        LogBootstrap("App: error no controlado, el proceso termina: " + e.ExceptionObject);
    }

    private static void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        EnqueueSafely(e.Exception, "unobserved_task", "task", "warning");
        LogBootstrap("App: tarea con error no observado: " + e.Exception.GetBaseException().Message);
        e.SetObserved();
    }

    private static void EnqueueSafely(Exception exception, string source, string operation, string severity)
    {
        // These run inside exception handlers, where a second failure must not escape.
        try
        {
            TechnicalErrorQueue.EnqueueException(exception, source, operation, severity);
        }
        catch
        {
        }
    }
}
