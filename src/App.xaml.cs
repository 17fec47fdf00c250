/*
 * Installs crash handling for the whole application when it is constructed. Exceptions on the UI
 * dispatcher and in the app domain are both appended to one crash log under the user's local
 * application data folder. UI-thread exceptions are also marked handled and reported in a message
 * box. The app shuts down only when the main window never finished loading. Other-thread
 * exceptions are only logged.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace SELVEZO.CleanUninstaller;

public partial class App
{
    public App()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
    }

    private static string LogPath
    {
        get
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SELVEZO Clean Uninstaller",
                "Logs");
            // CreateDirectory does nothing if the folder exists, so each read of LogPath makes
            // sure the folder is there before a write.
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, "startup-crash.log");
        }
    }

    private static void WriteCrashLog(Exception exception)
    {
        // Any failure while building or writing the log is swallowed, so the crash handler cannot
        // raise a second exception of its own.
        try
        {
            var content = new StringBuilder()
                .AppendLine(new string('=', 60))
                .AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
                .AppendLine(exception.ToString())
                .ToString();
            File.AppendAllText(LogPath, content, Encoding.UTF8);
        }
        catch
        {
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        WriteCrashLog(e.Exception);
        // Marking the exception handled keeps WPF from ending the process; whether to shut down is
        // decided below.
        e.Handled = true;

        // A loaded main window means the failure came from an action after startup; a null or
        // unloaded window means startup itself failed.
        var isRuntimeAction = MainWindow is { IsLoaded: true };
        MessageBox.Show(
            (isRuntimeAction
                ? "Thao tác vừa rồi gặp lỗi và đã bị dừng."
                : "SELVEZO Clean Uninstaller không khởi động được.")
            + "\n\n" + e.Exception.Message
            + "\n\nNhật ký lỗi: " + LogPath,
            "SELVEZO Clean Uninstaller",
            MessageBoxButton.OK,
            MessageBoxImage.Error);

        if (!isRuntimeAction)
        {
            Shutdown(-1);
        }
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object, so a non-Exception value is not logged.
        if (e.ExceptionObject is Exception exception)
        {
            WriteCrashLog(exception);
        }
    }
}
