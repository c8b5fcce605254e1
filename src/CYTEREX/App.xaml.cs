/*
 * Configures logging when the WPF application starts, then opens the main window. Any exception
 * that reaches the UI dispatcher unhandled is logged and shown to the user in a dialog, and the
 * application keeps running. Logging is set up before the window is created, so anything the
 * window logs while it is being built already has targets.
 */
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CYTEREX.UserInterface;

namespace CYTEREX
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Folder under the user's roaming application data; the log file is written inside it.
		/// </summary>
		public static readonly string RootDataFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"LorbetiaInventoryManager");

		public App()
		{
		}

		private void Application_Startup(object sender, StartupEventArgs e)
		{
			var loggingConfiguration = new LoggingConfiguration();

			loggingConfiguration.AddRule(LogLevel.Info, LogLevel.Fatal,
				new FileTarget("logfile")
				{
					FileName = Path.Combine(RootDataFile, "application.log"),
					Layout = new SimpleLayout("${longdate} ${level} ${message}  ${exception:format=Message,Data,StackTrace}")
				},
				"*");

			loggingConfiguration.AddRule(LogLevel.Trace, LogLevel.Fatal,
				new TraceTarget {Layout = new SimpleLayout("${level} (@${threadid}) ${message}  ${exception:format=Message,Data,StackTrace}")},
				"*");

			LogManager.Configuration = loggingConfiguration;

			new MainWindow().Show();
		}

		private void App_OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			Log.Error(e.Exception, "Unhandled exception!");
			MessageBox.Show("V aplikaci došlo k neočekávanému problému, ale mělo by být bezpečné ji dál používat. Pokud se bude chovat zvláštně, prosím restartujte ji.",
				"Došlo k chybě", MessageBoxButton.OK, MessageBoxImage.Hand);
			// Marking the exception handled stops WPF from ending the process, so the user can
			// carry on after the dialog.
			e.Handled = true;
		}
	}
}
