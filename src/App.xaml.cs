/*
 * Hooks the process-wide and UI-thread unhandled exception events, then loads the server store.
 * Both handlers append the exception to error.log under the app data directory and, when a main
 * window exists, queue an alert on its dispatcher. Only the UI-thread handler marks the exception
 * handled, so that is the only one that lets the app keep running.
 */
using System;
using System.IO;
using System.Windows;
using ELTARO.Models;
using ELTARO.Services;

namespace ELTARO
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                var ex = args.ExceptionObject as Exception;
                Log(ex);
                ShowError(ex?.Message ?? "未知错误");
            };
            DispatcherUnhandledException += (s, args) =>
            {
                Log(args.Exception);
                args.Handled = true;
                ShowError(args.Exception?.Message ?? "未知错误");
            };

            ServerStore.Load();
        }

        private static void ShowError(string message)
        {
            try
            {
                var win = Current?.MainWindow;
                if (win == null || win.Dispatcher == null) return;
                // BeginInvoke moves the alert onto the window's dispatcher, because the AppDomain
                // handler may run on another thread. The returned dialog task is not awaited.
                win.Dispatcher.BeginInvoke(new Action(() => Views.AppDialog.AlertAsync(win, "ELTARO 发生错误", message, "知道了")));
            }
            catch { }
        }

        private static void Log(Exception? ex)
        {
            if (ex == null) return;
            try
            {
                string dir = AppSettings.AppDataDir;
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "error.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + ex + Environment.NewLine + Environment.NewLine);
            }
            catch { }
        }
    }
}
