/*
 * Runs a single instance of the WPF app, guarded by a named local mutex. Opens one main window,
 * and logs and swallows unhandled dispatcher exceptions so the app keeps running.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Watchtower
{
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            // The using declaration keeps the mutex owned until Main returns, so any later launch
            // sees it as already created and exits.
            using var 単独起動の鍵 = new Mutex(true, @"Local\ClaudeCode監視塔", out var 先に起動済みか);
            if (!先に起動済みか)
            {
                MessageBox.Show("Claude Code 監視塔は既に起動しています。", "Claude Code 監視塔",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.DispatcherUnhandledException += (s, e) =>
            {
                保管.記録("捕まえ損ねた例外: " + e.Exception);
                e.Handled = true;
            };
            app.Run(new 監視塔窓());
        }
    }
}
