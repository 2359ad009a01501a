/*
 * Starts the client as a single instance per machine-wide named mutex, prepares the data
 * directory, routes the UI-thread, AppDomain and task-scheduler exception sources into the log,
 * then shows the main window. If another instance holds the mutex, or directory setup throws, the
 * app shows a message box and shuts down before any window or handler exists.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using RdpAssist.Client.Infrastructure;
using RdpAssist.Client.Views;

namespace RdpAssist.Client;

public partial class App : Application
{
    private Mutex? _single;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The "Global\" prefix puts the name in the machine-wide namespace, so a launch in any
        // other session also sees first == false.
        _single = new Mutex(true, "Global\\RdpAssist.Client", out bool first);
        if (!first)
        {
            MessageBox.Show("RDP 协助已经在运行。", "RDP 协助", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // This runs before the exception handlers are attached, so a failure here is reported only
        // through the message box.
        try { AppPaths.Ensure(); } catch (Exception ex)
        {
            MessageBox.Show("无法初始化程序数据目录：" + ex.Message, "RDP 协助", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, a) => Log.Error("未处理异常", a.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, a) => { Log.Error("未观察的任务异常", a.Exception); a.SetObserved(); };
        Log.Info($"启动 {typeof(App).Assembly.GetName().Version}，会话 {Process.GetCurrentProcess().SessionId}");

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    private static void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("界面异常", e.Exception);
        MessageBox.Show(e.Exception.Message, "RDP 协助", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the app running after a UI-thread exception instead
        // of letting WPF terminate it.
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Runs on the second-instance shutdown too, where _single was created but first was false.
        _single?.Dispose();
        base.OnExit(e);
    }
}
