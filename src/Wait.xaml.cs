/*
 * Shows a window with a message and a close button. The close button runs the action the caller
 * passed in and then closes the window. When the window loads, it scans running processes for one
 * with a main window title. That process must either have a title equal to this window's title or
 * be named Resto.Front.Api.Host. The first such process gets permission to take the foreground,
 * its main window is brought to the front, and the centre of that window is logged.
 */
using Resto.Front.Api.ZenbeNo.Logger;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Resto.Front.Api.ZenbeNo
{
    /// <summary>
    /// Логика взаимодействия для Wait.xaml
    /// </summary>
    public partial class WaitWindow : Window
    {
        /// <summary>
        /// Static, so every WaitWindow instance writes through the same logger.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger("WaitWindow");
        List<IDisposable> disposables = new List<IDisposable>();
        /// <summary>
        /// Invoked before the window closes; a null action makes the close button throw
        /// NullReferenceException and the window stays open.
        /// </summary>
        Action on_close_command;
        public WaitWindow(string message, Action on_close_command)
        {
            InitializeComponent();
            // Foregrounding waits for Loaded, so it runs once the window is shown rather than in
            // the constructor.
            this.Loaded += WaitWindow_Loaded;
            txtHeader.Text = message;
            this.on_close_command = on_close_command;
        }

        private void WaitWindow_Loaded(object sender, RoutedEventArgs e)
        {
            TopMostWindow(Title);
            Activate();
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            on_close_command();
            // Close is marshalled to the application's dispatcher thread, and Invoke blocks until
            // it has run.
            Application.Current.Dispatcher.Invoke(() => Close());
        }

        private void TopMostWindow(string name)
        {
            // Processes without a main window title are skipped, so a host process with no titled
            // window is never picked. The first match in enumeration order wins.
            Process[] processes = Process.GetProcesses();
            IntPtr wHandle = IntPtr.Zero;
            foreach (Process item in processes)
            {
                if (string.IsNullOrEmpty(item.MainWindowTitle))
                    continue;

                if (item.MainWindowTitle == name || item.ProcessName == "Resto.Front.Api.Host")
                {
                    wHandle = item.MainWindowHandle;
                    NativeMethods.AllowSetForegroundWindow(item.Id);
                    break;
                }
            }
            // Every Process object is disposed, including the matched one; only its window handle
            // value is kept for the steps below.
            foreach (Process item in processes)
                item.Dispose();
            if (wHandle != IntPtr.Zero)
            {
                RECT rct;
                NativeMethods.GetWindowRect(wHandle, out rct);//Получаем размер и позицию окна
                // Centre of the found window, for example Left 100 and Right 500 give x = 100 +
                // 400 / 2 = 300; y is computed the same way from Top and Bottom.
                int x = rct.Left + (rct.Right - rct.Left) / 2;
                int y = rct.Top + (rct.Bottom - rct.Top) / 2;
                _logger.SignedInfo(string.Format("x '{0}' y '{1}'", x, y), "TopMostWindow");
                NativeMethods.SetForegroundWindow(wHandle);//设置前台窗口
            }
        }
        /// <summary>
        /// 结构体，存储窗口的坐标
        /// </summary>
        public struct RECT
        {
            /// <summary>
            /// 左
            /// </summary>
            public int Left;
            /// <summary>
            /// 上
            /// </summary>
            public int Top;
            /// <summary>
            /// 右
            /// </summary>
            public int Right;
            /// <summary>
            /// 下
            /// </summary>
            public int Bottom;
        }
    }
}
