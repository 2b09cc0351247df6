/*
 * Shows a wait message with a close button and, once loaded, tries to bring a matching top-level
 * window to the foreground. The constructor stores the message text and the close callback. The
 * Loaded handler runs TopMostWindow first and then activates this window. The close button runs
 * the callback and closes the window whatever the callback did.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;

namespace Resto.Front.Api.ZenbeNo
{
    /// <summary>
    /// Interaction logic for Wait.xaml
    /// </summary>
    public partial class WaitWindow : Window
    {
        /// <summary>
        /// Sequential layout keeps the four ints in Win32 RECT order, so GetWindowRect can fill the
        /// struct through its out parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;        // x position of upper-left corner
            public int Top;         // y position of upper-left corner
            public int Right;       // x position of lower-right corner
            public int Bottom;      // y position of lower-right corner
        }

        private static readonly PluginLogger _logger = new PluginLogger("WaitWindow");

        private List<IDisposable> disposables = new List<IDisposable>();
        private Action on_close_command;

        public WaitWindow(string message, Action on_close_command)
        {
            InitializeComponent();
            this.Loaded += WaitWindow_Loaded;

            txtHeader.Text = message;
            this.on_close_command = on_close_command;
        }

        private void WaitWindow_Loaded(object sender, RoutedEventArgs e)
        {
            TopMostWindow(Title);
            Activate();
        }

        /// <summary>
        /// The window closes even when the callback throws: the exception is logged and the finally
        /// block still closes the window on the application dispatcher.
        /// </summary>
        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.on_close_command?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.Error("Error while handling wait window close", ex);
            }
            finally
            {
                Application.Current.Dispatcher.Invoke(() => // запуск в основном потоке
                {
                    Close();
                });
            }
        }

        /// <summary>
        /// Picks the first process whose main window has a non-empty title that either equals the
        /// given name or belongs to the host process name, allows that process to take the
        /// foreground, and brings its window forward.
        /// </summary>
        private void TopMostWindow(string name)
        {
            var processes = System.Diagnostics.Process.GetProcesses();
            IntPtr phandle = IntPtr.Zero;
            foreach (var pr in processes)
            {
                if (!string.IsNullOrEmpty(pr.MainWindowTitle))
                {
                    if (pr.MainWindowTitle == name || pr.ProcessName == "Resto.Front.Api.Host")
                    {
                        phandle = pr.MainWindowHandle;
                        NativeMethods.AllowSetForegroundWindow(pr.Id);
                        break;
                    }
                }
            }
            // Every Process object from GetProcesses is disposed here, the matched one included;
            // only its window handle and id were used.
            foreach (var pr in processes)
                pr.Dispose();
            if (phandle != IntPtr.Zero)
            {
                NativeMethods.GetWindowRect(phandle, out RECT rect);

                // Centre of the found window, for example Left 100 and Right 500 give x = 100 +
                // 400 / 2 = 300; the point is only logged.
                var x = rect.Left + (rect.Right - rect.Left) / 2;
                var y = rect.Top + (rect.Bottom - rect.Top) / 2;
                _logger.Info($"x '{x}' y '{y}'");

                NativeMethods.SetForegroundWindow(phandle);
            }

        }
    }
}
