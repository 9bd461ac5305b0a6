/*
 * Exercises the launcher from the outside: the text made from nested exceptions, self-update
 * through a second process, offline autostart with a compiled game program, recovery from a failed
 * WSE2 download, and zip extraction into the game folder. The process tests run mono, mcs and
 * sleep, and the cleanup scans /proc, so they need Linux with Mono installed. The two tests that
 * start the launcher point LAUNCHER_MASTER_SERVER at port 1 on loopback, so any master server
 * request fails.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using cRPGLauncher;
using Xunit;

namespace cRPGLauncher.Tests
{
	// the tests that build a FormMain run one at a time: Mono's Windows Forms is not started safely from two threads at once
	[Collection("FormMain")]
	public class ProgramTests
	{
		[Fact]
		public void ExceptionToTextIndentsInnerMessagesAndNamesTheInnermostType()
		{
			var exception = new Exception("outer", new Exception("middle", new InvalidOperationException("inner")));
			string text = Program.ExceptionToText(exception);
			// Each inner message is indented one space more than its parent, then a blank line and
			// the full name of the innermost type; only the start of the text is checked.
			Assert.StartsWith("outer\n middle\n  inner\n\nSystem.InvalidOperationException\n", text);
			Assert.Equal("Unknown Exception", Program.ExceptionToText(null));
		}

		[Fact]
		public void SelfUpdateReplacesTheOldLauncherAndTheRestartedOneRemovesTheCopy()
		{
			string folder = TempFolder.Create();
			string launcher = Path.Combine(folder, "cRPGLauncher.exe");
			string copy = Path.Combine(folder, "download.tmp");
			File.WriteAllText(launcher, "old launcher");
			File.Copy(typeof(Program).Assembly.Location, copy);
			// The sleep process's id is passed with --pid, and sleep 60 would not end on its own
			// within the wait, so the update process must stop it before the test's HasExited
			// check.
			var old = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });

			// The downloaded copy is the launcher assembly itself; --source names the file to
			// replace, which must afterwards equal the assembly byte for byte.
			var update = new ProcessStartInfo("mono", String.Format("\"{0}\" --source \"{1}\" --pid {2} --action update --version 0.9.5", copy, launcher, old.Id)) { UseShellExecute = false, WorkingDirectory = folder };
			update.EnvironmentVariables["LAUNCHER_MASTER_SERVER"] = "http://127.0.0.1:1/";
			update.EnvironmentVariables["APPDATA"] = folder;
			var process = Process.Start(update);
			try
			{
				Assert.True(process.WaitForExit(30000));
				Assert.True(old.HasExited);
				Assert.Equal(File.ReadAllBytes(typeof(Program).Assembly.Location), File.ReadAllBytes(launcher));
				// the restarted launcher (--action cleanup) deletes the downloaded copy
				for (int i = 0; i < 100 && File.Exists(copy); ++i)
					System.Threading.Thread.Sleep(200);
				Assert.False(File.Exists(copy));
			}
			finally
			{
				// Kills every process whose command line contains the temp folder, such as the
				// restarted launcher, even when an assertion failed; errors from processes that
				// end meanwhile are ignored.
				foreach (string proc in Directory.GetDirectories("/proc").Where(p => Path.GetFileName(p).All(char.IsDigit)))
				{
					try
					{
						if (File.ReadAllText(Path.Combine(proc, "cmdline")).Contains(folder))
							Process.GetProcessById(int.Parse(Path.GetFileName(proc))).Kill();
					}
					catch
					{
					}
				}
			}
		}

		[Fact]
		public void OfflineAutostartFromTheGameFolderStartsTheWse2ClientAndExits()
		{
			string folder = TempFolder.Create();
			// Compiles stubs/Game.cs with mcs and copies the result as crpg_beta.exe, so the
			// game.log line names whichever of the two executables was started.
			Process.Start(new ProcessStartInfo("mcs", String.Format("-out:\"{0}\" \"{1}\"", Path.Combine(folder, "mb_warband.exe"), Path.Combine(TempFolder.RepositoryRoot, "stubs", "Game.cs"))) { UseShellExecute = false }).WaitForExit();
			File.Copy(Path.Combine(folder, "mb_warband.exe"), Path.Combine(folder, "crpg_beta.exe"));

			var start = new ProcessStartInfo("mono", String.Format("\"{0}\" -a -o", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cRPGLauncher.exe"))) { UseShellExecute = false, WorkingDirectory = folder };
			start.EnvironmentVariables["LAUNCHER_MASTER_SERVER"] = "http://127.0.0.1:1/";
			// MONO_IOMAP=all lets Mono match paths case-insensitively and with backslashes, as
			// Windows-style module paths need.
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			var launcher = Process.Start(start);
			// A hung launcher is killed after 60 seconds so the test fails on the exit code
			// instead of blocking.
			if (!launcher.WaitForExit(60000))
				launcher.Kill();
			Assert.True(launcher.HasExited && launcher.ExitCode == 0);
			// The single expected line shows that only crpg_beta.exe was started, in the game
			// folder, with --beta as its only argument; any second start would append another
			// line.
			Assert.Equal(String.Format("crpg_beta.exe | {0} | --beta\n", folder), File.ReadAllText(Path.Combine(folder, "game.log")));
		}

		[Fact]
		public void AFailedWse2DownloadIsLoggedAndPlayCanBePressedAgain()
		{
			using (var form = new FormMain(false, false, false, false, false, false, "0.9.6", false))
			{
				// The completion handler is private, so it is found by reflection and invoked with
				// a null sender and args carrying a WebException.
				var completed = typeof(FormMain).GetMethod("webClient_DownloadFileCompleted", BindingFlags.NonPublic | BindingFlags.Instance);
				completed.Invoke(form, new object[] { null, new AsyncCompletedEventArgs(new WebException("The remote server returned an error: (404) Not Found."), false, null) });
				Assert.Contains("Failed to download WSE2 beta (The remote server returned an error: (404) Not Found.)", form.Controls.Find("textBoxLog", true)[0].Text);
				// After the failure is logged, the start button must be enabled again so the user
				// can retry.
				Assert.True(form.Controls.Find("buttonStart", true)[0].Enabled);
			}
		}

		[Fact]
		public void BetaDecompressExtractsAndRefusesAnEntryOutsideTheTarget()
		{
			string folder = TempFolder.Create();
			string zip = Path.Combine(folder, "beta.zip");
			string game = Path.Combine(folder, "game");
			Directory.CreateDirectory(game);
			using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
			{
				using (var writer = new StreamWriter(archive.CreateEntry("crpg_beta.exe").Open()))
					writer.Write("beta");
				// An explicit folder entry, whose name ends in a slash, sits beside files inside
				// it; Decompress must handle it without writing it as a file.
				archive.CreateEntry("Data/");
				using (var writer = new StreamWriter(archive.CreateEntry("Data/shaders.txt").Open()))
					writer.Write("shaders");
				// a file in a folder that has no entry of its own
				using (var writer = new StreamWriter(archive.CreateEntry("Textures/sky.dds").Open()))
					writer.Write("sky");
			}
			// An existing file in the game folder is expected to be overwritten by the archive's
			// copy.
			File.WriteAllText(Path.Combine(game, "crpg_beta.exe"), "old");
			BetaUtilities.Decompress(game, zip);
			Assert.Equal("beta", File.ReadAllText(Path.Combine(game, "crpg_beta.exe")));
			Assert.Equal("shaders", File.ReadAllText(Path.Combine(game, "Data", "shaders.txt")));
			Assert.Equal("sky", File.ReadAllText(Path.Combine(game, "Textures", "sky.dds")));

			string evil = Path.Combine(folder, "evil.zip");
			using (var archive = ZipFile.Open(evil, ZipArchiveMode.Create))
				archive.CreateEntry("../outside.txt");
			Assert.Throws<IOException>(() => BetaUtilities.Decompress(game, evil));
			Assert.False(File.Exists(Path.Combine(folder, "outside.txt")));
		}
	}
}
