/*
 * Starts the launcher: reads command-line flags, carries out a two-stage launcher self-replacement
 * when asked, then runs the main form. With "--action update" the running executable ends the
 * process given by --pid, copies itself over --source and starts that copy with "--action
 * cleanup"; the copy ends this updater, deletes it and opens the form marked as updated.
 * Exceptions that reach the handlers show a message box, remove temp files and exit with code 1.
 */
using System;
using System.Windows.Forms;

namespace cRPGLauncher
{
	static class Program
	{
		/// <summary>
		/// Joins the messages down the inner-exception chain, each on a new line indented one space
		/// more than the last, then appends the type and stack trace of the innermost exception,
		/// where the loop leaves the variable. A wrapping B wrapping C starts "A\n B\n  C"; null
		/// gives "Unknown Exception".
		/// </summary>
		internal static string ExceptionToText(Exception exception)
		{
			string text = "Unknown Exception";
			// get interesting information about the exception
			if (exception != null)
			{
				text = exception.Message;
				string prefix = "\n";
				while (exception.InnerException != null)
				{
					exception = exception.InnerException;
					prefix += " ";
					text += prefix + exception.Message;
				}
				text += "\n\n";
				text += exception.GetType().ToString();
				text += "\n";
				text += exception.StackTrace;
			}
			return text;
		}

		/// <summary>
		/// Der Haupteinstiegspunkt für die Anwendung.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			// Has to be called before any window exists; sends UI-thread exceptions to
			// Application.ThreadException instead of the default dialog.
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			Application.ThreadException += Application_ThreadException;

			// parse command line
			bool autoStart = false;
			bool noClose = false;
			bool forceStart = false;
			bool offlineStart = false;
			bool log = false;
			bool beta = false;
			string src = "";
			string action = "";
			string version = "0.0.0";
			int processId = -1;
			bool launcherUpdated = false;

			// Flags can appear in any order; each valued option takes the following token, and a
			// repeated option keeps its last value.
			for (int i = 0; i < args.Length; ++i)
			{
				if (args[i] == "-a" || args[i] == "--autostart")
				{
					autoStart = true;
				}
				if (args[i] == "-n" || args[i] == "--noclose")
				{
					noClose = true;
				}
				if (args[i] == "-f" || args[i] == "--force")
				{
					forceStart = true;
				}
				if (args[i] == "-o" || args[i] == "--offline")
				{
					offlineStart = true;
				}
				if (args[i] == "-l" || args[i] == "--log")
				{
					log = true;
				}
				if (args[i] == "-b" || args[i] == "--beta")
				{
					beta = true;
				}


				if (args[i] == "--source" && args.Length > i + 1)
				{
					src = args[i + 1];
				}
				if (args[i] == "--action" && args.Length > i + 1)
				{
					action = args[i + 1];
				}
				if (args[i] == "--version" && args.Length > i + 1)
				{
					version = args[i + 1];
				}
				if (args[i] == "--pid" && args.Length > i + 1)
				{
					processId = int.Parse(args[i + 1]);
				}
			}

			if (action == "update")
			{
				// self update
				try
				{
					// The lookup throws at once if the process is already gone; otherwise it gets
					// one second to exit on its own, and the second lookup throws, skipping the
					// kill, if it did. Failures are ignored.
					var p = System.Diagnostics.Process.GetProcessById(processId);
					System.Threading.Thread.Sleep(1000);
					p = System.Diagnostics.Process.GetProcessById(processId);
					p.Kill();
					p.WaitForExit();
				}
				catch
				{
				}

				try
				{
					System.IO.File.Delete(src);
				}
				catch
				{
				}
				System.IO.File.Copy(System.Windows.Forms.Application.ExecutablePath, src);

				var processInfo = new System.Diagnostics.ProcessStartInfo
				{
					FileName = src,
					UseShellExecute = false,
					Arguments = String.Format("--source \"{0}\" --pid {1} --action cleanup --version {2}", System.Windows.Forms.Application.ExecutablePath, System.Diagnostics.Process.GetCurrentProcess().Id, version)
				};

				System.Diagnostics.Process.Start(processInfo);
				return;
			}
			else if (action == "cleanup")
			{
				try
				{
					var p = System.Diagnostics.Process.GetProcessById(processId);
					System.Threading.Thread.Sleep(1000);
					p = System.Diagnostics.Process.GetProcessById(processId);
					p.Kill();
					p.WaitForExit();
				}
				catch
				{
				}

				try
				{
					System.IO.File.Delete(src);
				}
				catch
				{
				}
				launcherUpdated = true;
			}

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new FormMain(autoStart, noClose, forceStart, offlineStart, log, beta, version, launcherUpdated));
			TempFileManager.Cleanup();
		}

		static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			MessageBox.Show(ExceptionToText(e.ExceptionObject as Exception), "Critical error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			TempFileManager.Cleanup();
			Environment.Exit(1);
		}

		static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
		{
			MessageBox.Show(ExceptionToText(e.Exception), "Critical error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			TempFileManager.Cleanup();
			Environment.Exit(1);
		}
	}
}
