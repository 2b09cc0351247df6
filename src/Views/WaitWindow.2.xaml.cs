/*
 * Wait dialog with a header message and a close button. On load it looks for a process whose main
 * window has this dialog's title or whose name is Resto.Front.Api.Host. It calls
 * AllowSetForegroundWindow for that process and SetForegroundWindow on its window. The close
 * button runs the caller's callback, then closes the window on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using Resto.Front.Api.ZenbeNo.Logger;

namespace Resto.Front.Api.ZenbeNo.Views
{
	/// <summary>
	/// Логика взаимодействия для Wait.xaml
	/// </summary>
	public partial class WaitWindow
	{
		private readonly List<IDisposable> disposables = new List<IDisposable>();

		private Action on_close_command;
		private static readonly PluginLogger _logger = new PluginLogger(nameof(WaitWindow));

		public WaitWindow(string message, Action on_close_command)
		{
			InitializeComponent();
			Loaded += CardWindow_Loaded;
			txtHeader.Text = message;
			this.on_close_command = on_close_command;
		}

		private void CardWindow_Loaded(object sender, RoutedEventArgs e)
		{
			TopMostWindow(this.Title);
			this.Activate();
		}

		private void closeBtn_Click(object sender, RoutedEventArgs e)
		{
			// The callback runs first and synchronously, so if it throws the window stays open.
			on_close_command.Invoke();
			Application.Current.Dispatcher.Invoke(() => { Close(); });

		}

		private void TopMostWindow(string name)
		{
			Process[] runningProcesses = Process.GetProcesses();
			IntPtr hWnd = IntPtr.Zero;
			// Try to swith front
			foreach (var runningProcess in runningProcesses)
			{
				// Processes without a main window title are skipped, even the host process, and
				// only the first match is used.
				if (!string.IsNullOrEmpty(runningProcess.MainWindowTitle))
				{
					if (runningProcess.MainWindowTitle == name || runningProcess.ProcessName == "Resto.Front.Api.Host")
					{
						hWnd = runningProcess.MainWindowHandle;
						NativeMethods.AllowSetForegroundWindow(runningProcess.Id);
						break;
					}
				}
			}
			// Every Process object is disposed, the matched one included; only its window handle
			// was kept.
			foreach (var runningProcess in runningProcesses)
				runningProcess.Dispose();

			if (hWnd != IntPtr.Zero)
			{
				RECT windowRect;
				NativeMethods.GetWindowRect(hWnd, out windowRect);

				// Centre of the found window, e.g. Left 100 and Right 500 give x 300; the point is
				// only logged.
				int x = windowRect.Left + (windowRect.Right - windowRect.Left) / 2;
				int y = windowRect.Top + (windowRect.Bottom - windowRect.Top) / 2;

				_logger.SignedInfo($"x '{x}' y '{y}'");

				NativeMethods.SetForegroundWindow(hWnd);
			}

		}

		public struct RECT
		{
			public int Left; // x position of upper-left corner
			public int Top; // y position of upper-left corner
			public int Right; // x position of lower-right corner
			public int Bottom; // y position of lower-right corner
		}
	}
}
