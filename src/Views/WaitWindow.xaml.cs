/*
 * Shows a message in a window with a close button that is tied to an action supplied by the
 * caller. When the window loads, it brings the host application's main window forward and then
 * activates itself. Pressing close runs the action, logs any exception from it, and closes the
 * window in every case.
 */
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Http;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Security.Policy;
using System.Windows;
using System.Windows.Interop;
using Application = System.Windows.Application;

namespace Resto.Front.Api.ZenbeNo.Views
{
    public partial class WaitWindow : Window
    {
        private static readonly PluginLogger _logger = new PluginLogger("WaitWindow");

        private Action on_close_command;

        private List<IDisposable> disposables = new List<IDisposable>();

        public WaitWindow(string message, Action on_close_command)
        {
            InitializeComponent();
            this.Loaded += CardWindow_Loaded;
            txtHeader.Text = message;
            this.on_close_command = on_close_command;
        }

        private void CardWindow_Loaded(object sender, RoutedEventArgs e)
        {
            TopMostWindow(this.Title);
            Activate();
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                on_close_command?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.Error("Error while handling wait window close", ex);
            }
            finally
            {
                // Closing happens in finally, so the window goes away even when the close action
                // throws. The close is routed through the application dispatcher.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.Close();
                });
            }
        }

        /// <summary>
        /// Takes the first process whose main window title is non-empty and either equals the given
        /// title or matches the host process name checked below. It allows that process to take the
        /// foreground and brings its main window forward. Nothing happens when no process matches.
        /// </summary>
        private void TopMostWindow(string name)
        {
            Process[] processes = Process.GetProcesses();
            IntPtr mainWindowHwnd = IntPtr.Zero;
            foreach (var process in processes)
            {
                if (!string.IsNullOrEmpty(process.MainWindowTitle))
                {
                    if (process.MainWindowTitle == name || process.ProcessName == "Resto.Front.Api.Host")
                    {
                        mainWindowHwnd = process.MainWindowHandle;
                        NativeMethods.AllowSetForegroundWindow(process.Id);
                        break;
                    }
                }
            }

            if (mainWindowHwnd != IntPtr.Zero)
            {
                WaitWindow.RECT windowRect;
                NativeMethods.GetWindowRect(mainWindowHwnd, out windowRect);

                // Example: Left 100 and Right 500 give a center X of 100 + 400/2 = 300. The center
                // is written to the log.
                int windowCenterX = windowRect.Left + (windowRect.Right - windowRect.Left) / 2;
                int windowCenterY = windowRect.Top + (windowRect.Bottom - windowRect.Top) / 2;

                _logger.Info($"x '{windowCenterX}' y '{windowCenterY}'");

                NativeMethods.SetForegroundWindow(mainWindowHwnd);
            }
        }

        /// <summary>
        /// The field order Left, Top, Right, Bottom matches the Win32 RECT layout that
        /// GetWindowRect fills.
        /// </summary>
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
