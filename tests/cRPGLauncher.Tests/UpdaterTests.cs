/*
 * Drives cRPGUpdater against a local HTTP master server run by a Python script, one server shared
 * by all tests in the class. MasterServer picks a free loopback port, starts the script with that
 * port and a content folder, and waits for its first output line. Each UpdaterTests constructor
 * empties the folder, writes version.txt and a two-file module, and points LAUNCHER_MASTER_SERVER
 * at the server. Run starts an update into a fresh module folder, records offered update types and
 * progress, lets a callback answer the offer, and blocks until Completed fires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using cRPGLauncher;
using Xunit;

namespace cRPGLauncher.Tests
{
	/// <summary>
	/// Starts stubs/master_server.py on a free port, serving a content folder that each test fills.
	/// </summary>
	public sealed class MasterServer : IDisposable
	{
		/// <summary>
		/// The script serves files from this folder, so Write changes what the next update request
		/// sees.
		/// </summary>
		public readonly string Content = TempFolder.Create();
		public readonly string Address;
		private readonly Process _process;

		public MasterServer()
		{
			// Binding port 0 lets the system pick a free port; the listener is stopped again so
			// the script can bind that port.
			var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
			listener.Start();
			int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Address = String.Format("http://127.0.0.1:{0}/", port);
			_process = Process.Start(new ProcessStartInfo("python3", String.Format("\"{0}\" {1} \"{2}\"", Path.Combine(TempFolder.RepositoryRoot, "stubs", "master_server.py"), port, Content)) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
			// Reading one line waits for the script's first output before any test sends a
			// request.
			_process.StandardOutput.ReadLine();
		}

		public void Write(string name, string text)
		{
			string path = Path.Combine(Content, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
		}

		public void Dispose()
		{
			// xUnit disposes a class fixture after the class's last test, which ends the Python
			// process.
			_process.Kill();
		}
	}

	public static class TempFolder
	{
		public static string Create()
		{
			// A GUID in N format, 32 hex digits without dashes, keeps each folder name unique
			// across tests and runs.
			string path = Path.Combine(Path.GetTempPath(), "crpg-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			return path;
		}

		public static string RepositoryRoot
		{
			get
			{
				string dir = AppDomain.CurrentDomain.BaseDirectory;
				// Climbs one parent at a time from the test binary folder; the trailing separator
				// is trimmed first because GetDirectoryName of "a/b/" returns "a/b", not "a".
				while (!File.Exists(Path.Combine(dir, "stubs", "master_server.py")))
					dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
				return dir;
			}
		}
	}

	public class UpdaterTests : IClassFixture<MasterServer>
	{
		private readonly MasterServer _server;
		private readonly string _module;
		private readonly List<UpdateType> _offered = new List<UpdateType>();
		private readonly List<int> _progress = new List<int>();
		private string _text;

		public UpdaterTests(MasterServer server)
		{
			_server = server;
			// xUnit builds a new class instance per test but shares the fixture, so files an
			// earlier test wrote, such as mirrors.txt or files.txt, are removed first.
			foreach (string entry in Directory.GetFileSystemEntries(server.Content))
				if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
			server.Write("version.txt", "1.0.0.0\n");
			server.Write(Path.Combine("module", "module.ini"), "first");
			server.Write(Path.Combine("module", "Data", "items.txt"), "items");
			Environment.SetEnvironmentVariable("LAUNCHER_MASTER_SERVER", server.Address);
			// the module folder as FormMain hands it on
			_module = Path.Combine(TempFolder.Create(), "Modules\\cRPG\\");
		}

		private CompleteType Run(Action<cRPGUpdater, cRPGUpdaterUpdateAvailableEventArgs> answer)
		{
			var updater = new cRPGUpdater();
			var done = new ManualResetEvent(false);
			CompleteType result = CompleteType.Error;
			// The answer callback sets the event args inside UpdateAvailable, which is how a test
			// accepts, declines, aborts or asks for a repair.
			updater.UpdateAvailable += (s, e) => { _offered.Add(e.Type); answer(updater, e); };
			updater.FileProgressChanged += (s, e) => _progress.Add(e.Progress);
			updater.TotalProgressChanged += (s, e) => _progress.Add(e.Progress);
			updater.Completed += (s, e) => { result = e.Type; _text = e.Text; done.Set(); };
			updater.StartUpdate(_module);
			// Completed may fire on another thread, so the result is handed over through the event
			// and the test waits at most 60 seconds.
			Assert.True(done.WaitOne(60000));
			return result;
		}

		private static void Accept(cRPGUpdater updater, cRPGUpdaterUpdateAvailableEventArgs e)
		{
			e.Update = true;
		}

		private string Installed(string name)
		{
			string path = Path.Combine(_module, name);
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}

		[Fact]
		public void InstallsThenFindsUpToDateThenUpdatesAChangedFile()
		{
			Assert.Equal(CompleteType.Installed, Run(Accept));
			Assert.Equal("first", Installed("module.ini"));
			Assert.Equal("items", Installed("Data\\items.txt"));
			Assert.Contains(100, _progress);
			Assert.All(_progress, p => Assert.InRange(p, 0, 100));

			// a second start: nothing to do, and the game may start
			Assert.Equal(CompleteType.Updated, Run((u, e) => { }));

			_server.Write(Path.Combine("module", "module.ini"), "second");
			_server.Write("version.txt", "1.0.0.1");
			Assert.Equal(CompleteType.Updated, Run(Accept));
			Assert.Equal("second", Installed("module.ini"));
			// The same test instance serves all three runs, so the list records one offer per run
			// in order.
			Assert.Equal(new[] { UpdateType.CleanInstall, UpdateType.NotAvailable, UpdateType.Available }, _offered.ToArray());
		}

		[Fact]
		public void RepairReplacesAFileChangedLocallyWhereAPlainUpdateTrustsTheChecksums()
		{
			Run(Accept);
			File.WriteAllText(Path.Combine(_module, "module.ini"), "changed");

			// A second plain run with the server version unchanged leaves the local edit in place.
			Run(Accept);
			Assert.Equal("changed", Installed("module.ini"));

			// Repair makes the updater check installed files again, so the edited module.ini is
			// replaced by the server's copy.
			Assert.Equal(CompleteType.Updated, Run((u, e) => { e.Update = true; e.Repair = true; }));
			Assert.Equal("first", Installed("module.ini"));
		}

		[Fact]
		public void FallsBackToTheNextMirrorWhenTheFirstFails()
		{
			// The first mirror is port 1, where nothing answers; the second is this server's
			// module folder, so the install succeeds through it.
			_server.Write("mirrors.txt", "http://127.0.0.1:1/\n" + _server.Address + "module/\n");
			Assert.Equal(CompleteType.Installed, Run(Accept));
			Assert.Equal("first", Installed("module.ini"));
		}

		[Fact]
		public void AFileWithAWrongChecksumIsNotInstalled()
		{
			_server.Write("files.txt", "00000000000000000000000000000000 module.ini\n");
			Assert.Equal(CompleteType.Error, Run(Accept));
			Assert.Equal("No valid mirror left", _text);
			Assert.Null(Installed("module.ini"));
		}

		[Fact]
		public void DecliningAbortingOrCancelingCompletesCanceled()
		{
			Assert.Equal(CompleteType.InstallCanceled, Run((u, e) => { }));
			Assert.Equal(CompleteType.InstallCanceled, Run((u, e) => { e.Update = true; e.Abort = true; }));
			// a cancel while the first file downloads
			Assert.Equal(CompleteType.InstallCanceled, Run((u, e) => { e.Update = true; u.FileProgressChanged += (s, p) => u.CancelUpdate(); }));
			Assert.False(Directory.Exists(_module) && Directory.GetFileSystemEntries(_module).Length > 0);

			Run(Accept);
			_server.Write("version.txt", "1.0.0.1");
			// With a module installed, declining a newer version reports UpdateCanceled rather
			// than InstallCanceled.
			Assert.Equal(CompleteType.UpdateCanceled, Run((u, e) => { }));
		}

		[Fact]
		public void AnUnreachableMasterServerCompletesWithAnError()
		{
			// Nothing answers on port 1, so the version request fails before any update is
			// offered.
			Environment.SetEnvironmentVariable("LAUNCHER_MASTER_SERVER", "http://127.0.0.1:1/");
			Assert.Equal(CompleteType.Error, Run(Accept));
			Assert.False(String.IsNullOrEmpty(_text));
			Assert.Empty(_offered);
		}
	}
}
