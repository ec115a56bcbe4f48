/*
 * Starts the WPF application with the fa-IR culture as the default for new threads, installs
 * handlers for unhandled exceptions, then creates and shows the main window.
 */
using System;
using System.Globalization;
using System.Windows;

namespace SelmeTor
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("fa-IR");
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("fa-IR");

            DispatcherUnhandledException += HandleDispatcherException;
            AppDomain.CurrentDomain.UnhandledException += HandleDomainException;
            base.OnStartup(e);
            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        public void ActivateMainWindow()
        {
            // Queued on the UI dispatcher, so any thread may call this; nothing happens unless the
            // main window is a MainWindow.
            Dispatcher.BeginInvoke(() =>
            {
                if (MainWindow is MainWindow window)
                    window.ShowAndActivate();
            });
        }

        private static void HandleDispatcherException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            AppLog.Error("Unhandled UI exception", e.Exception);
            MessageBox.Show("یک خطای غیرمنتظره رخ داد. ارتباط تلفن حفظ می‌شود؛ در صورت تکرار برنامه را باز کنید.",
                "سافت‌فون", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled keeps the application running after the warning
            // instead of ending it.
            e.Handled = true;
        }

        private static void HandleDomainException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only logs, because this event cannot keep the process alive; an exception object
            // that is not an Exception is logged with the message alone.
            AppLog.Error("Unhandled application exception", e.ExceptionObject as Exception);
        }
    }
}
