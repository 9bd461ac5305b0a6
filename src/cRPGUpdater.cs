/*
 * Runs the install or update of the module and reports through events. Run reads the local version
 * and checksum file if present, downloads the mirror list, version and file list from the master
 * server, and raises UpdateAvailable so a handler can choose update, repair or abort. Outdated
 * files are downloaded from mirrors into temp files, checked, and committed only once all have
 * succeeded; the local file is rewritten last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;

namespace cRPGLauncher
{
	public enum UpdateType
	{
		CleanInstall,
		Available,
		NotAvailable
	}

	public enum cRPGVersionDifference
	{
		None,
		Major,
		Minor,
		Build,
		Internal
	}

	public enum CompleteType
	{
		Error,
		Installed,
		Updated,
		InstallCanceled,
		UpdateCanceled
	}

	#region EventArgs

	public class cRPGUpdaterActionLoggedEventArgs : EventArgs
	{
		public string Text { get; private set; }

		public cRPGUpdaterActionLoggedEventArgs(string text)
		{
			Text = text;
		}
	}

	public class cRPGUpdaterProgressChangedEventArgs : EventArgs
	{
		public int Progress { get; private set; }
		public string Text { get; private set; }

		public cRPGUpdaterProgressChangedEventArgs(int progress, string text)
		{
			Progress = progress;
			Text = text;
		}
	}

	public class cRPGUpdaterCompletedEventArgs : EventArgs
	{
		public CompleteType Type { get; private set; }
		public bool Error { get; private set; }
		public string Text { get; private set; }

		/// <summary>
		/// Chains to the error constructor for its defaults, then replaces the Error type with the
		/// given one.
		/// </summary>
		public cRPGUpdaterCompletedEventArgs(CompleteType type)
			: this(false, "")
		{
			Type = type;
		}

		public cRPGUpdaterCompletedEventArgs(bool error, string text)
		{
			Error = error;
			Text = text;
			Type = CompleteType.Error;
		}
	}

	public class cRPGUpdaterUpdateAvailableEventArgs : EventArgs
	{
		public UpdateType Type { get; private set; }
		public cRPGVersion MyVersion { get; private set; }
		public cRPGVersion NewVersion { get; private set; }

		/// <summary>
		/// Written by UpdateAvailable handlers and read by Run after the event: Abort wins, and
		/// Repair rehashes every file instead of trusting stored checksums.
		/// </summary>
		public bool Update { get; set; }
		public bool Repair { get; set; }
		public bool Abort { get; set; }

		public cRPGUpdaterUpdateAvailableEventArgs(UpdateType type, cRPGVersion myVersion, cRPGVersion newVersion)
		{
			Type = type;
			MyVersion = myVersion;
			NewVersion = newVersion;

			Update = false;
			Repair = false;
			Abort = false;
		}
	}

	#endregion EventArgs

	public class cRPGVersion
	{
		public uint Major { get; private set; }
		public uint Minor { get; private set; }
		public uint Build { get; private set; }
		public uint Internal { get; private set; }

		public cRPGVersion(string version)
		{
			string[] parts = version.Trim().Split('.');
			Major = uint.Parse(parts[0]);
			Minor = uint.Parse(parts[1]);
			Build = uint.Parse(parts[2]);
			Internal = uint.Parse(parts[3]);
		}

		public cRPGVersion()
			: this(0, 0, 0, 0)
		{
		}

		public cRPGVersion(uint major, uint minor, uint build, uint intern)
		{
			Major = major;
			Minor = minor;
			Build = build;
			Internal = intern;
		}

		public int Compare(cRPGVersion version)
		{
			if (Major > version.Major)
				return 1;
			if (Major < version.Major)
				return -1;
			if (Minor > version.Minor)
				return 1;
			if (Minor < version.Minor)
				return -1;
			if (Build > version.Build)
				return 1;
			if (Build < version.Build)
				return -1;
			if (Internal > version.Internal)
				return 1;
			if (Internal < version.Internal)
				return -1;
			return 0;
		}

		public cRPGVersionDifference GetDifference(cRPGVersion version)
		{
			if (Major != version.Major)
				return cRPGVersionDifference.Major;
			if (Minor != version.Minor)
				return cRPGVersionDifference.Minor;
			if (Build != version.Build)
				return cRPGVersionDifference.Build;
			if (Internal != version.Internal)
				return cRPGVersionDifference.Internal;
			return cRPGVersionDifference.None;
		}

		public override string ToString()
		{
			return String.Format("{0}.{1}.{2}.{3}", Major, Minor, Build, Internal);
		}
	}

	/// <summary>
	/// Installs or updates the module from the master server and its mirrors on a background
	/// thread, and raises its events on that thread.
	/// </summary>
	public class cRPGUpdater
	{
		const string LOCAL_FILENAME = "cRPGLauncher.dat";

		public event EventHandler<cRPGUpdaterActionLoggedEventArgs> ActionLogged;
		public event EventHandler<cRPGUpdaterProgressChangedEventArgs> FileProgressChanged;
		public event EventHandler<cRPGUpdaterProgressChangedEventArgs> TotalProgressChanged;
		public event EventHandler<cRPGUpdaterUpdateAvailableEventArgs> UpdateAvailable;
		public event EventHandler<cRPGUpdaterCompletedEventArgs> Completed;

		/// <summary>
		/// Volatile because CancelUpdate sets it from the caller's thread while the worker thread
		/// reads it.
		/// </summary>
		private volatile bool _cancel;

		public void StartUpdate(string path)
		{
			_cancel = false;
			new Thread(() => Update(path)) { IsBackground = true }.Start();
		}

		public void CancelUpdate()
		{
			_cancel = true;
		}

		private void Update(string path)
		{
			try
			{
				// Run's result, or on any exception an error carrying its message, is passed to
				// Completed.
				OnCompleted(new cRPGUpdaterCompletedEventArgs(Run(path)));
			}
			catch (Exception ex)
			{
				LogAction("Update failed ({0})", ex.Message);
				OnCompleted(new cRPGUpdaterCompletedEventArgs(true, ex.Message));
			}
		}

		private CompleteType Run(string path)
		{
			// local version and checksums of the installed files
			string localFile = Path.Combine(path, LOCAL_FILENAME);
			cRPGVersion myVersion = null;
			Dictionary<string, string> localChecksums = null;
			if (File.Exists(localFile))
			{
				LogAction("Reading local version");
				// Layout: four uints for the version, an int count, then that many pairs of file
				// name and checksum strings, as written at the end of Run.
				var reader = new MyGzipStream(File.OpenRead(localFile), CompressionMode.Decompress);
				try
				{
					myVersion = new cRPGVersion(reader.ReadUInt(), reader.ReadUInt(), reader.ReadUInt(), reader.ReadUInt());
					localChecksums = new Dictionary<string, string>();
					for (int count = reader.ReadInt(); count > 0; --count)
						localChecksums[reader.ReadString()] = reader.ReadString();
				}
				finally
				{
					reader.Close();
				}
			}
			// No version file means a clean install, and cancels then report InstallCanceled
			// rather than UpdateCanceled.
			bool cleanInstall = myVersion == null;
			CompleteType canceled = cleanInstall ? CompleteType.InstallCanceled : CompleteType.UpdateCanceled;

			var mirrors = new List<cRPGMirror>();
			cRPGVersion newVersion;
			var files = new List<cRPGFile>();
			using (var client = new MyWebClient())
			{
				LogAction("Downloading mirror list");
				foreach (string line in Lines(client.DownloadString(FormMain.MASTER_SERVER + "mirrors.txt")))
					mirrors.Add(new cRPGMirror(line));
				LogAction("Downloading version");
				newVersion = new cRPGVersion(client.DownloadString(FormMain.MASTER_SERVER + "version.txt"));
				LogAction("Downloading file list");
				foreach (string line in Lines(client.DownloadString(FormMain.MASTER_SERVER + "files.txt")))
				{
					// Each line is the checksum, a space, then the file name, which may itself
					// contain spaces since only the first one splits.
					int space = line.IndexOf(' ');
					files.Add(new cRPGFile(path, line.Substring(space + 1), line.Remove(space)));
				}
			}

			UpdateType type = cleanInstall ? UpdateType.CleanInstall : myVersion.Compare(newVersion) != 0 ? UpdateType.Available : UpdateType.NotAvailable;
			var available = new cRPGUpdaterUpdateAvailableEventArgs(type, myVersion ?? new cRPGVersion(), newVersion);
			if (UpdateAvailable != null)
				UpdateAvailable(this, available);
			if (available.Abort)
				return canceled;
			// Same version and no forced update: report success without touching files.
			if (!available.Update && type == UpdateType.NotAvailable)
			{
				LogAction("cRPG v{0} is up-to-date", newVersion);
				return CompleteType.Updated;
			}
			if (!available.Update)
				return canceled;

			LogAction("Checking files");
			// Repair passes null so every file is hashed; otherwise checksums stored by the last
			// install stand in for hashing.
			var outdated = files.FindAll(file => !file.IsUpdated(available.Repair ? null : localChecksums));
			for (int i = 0; i < outdated.Count; ++i)
			{
				// Retries one file until it succeeds, the run is canceled, or no mirror has
				// attempts left. With mirrors A and B both failing, the order goes A, B, A, B and
				// then the exception is thrown, since each gets two tries; a success restores that
				// mirror's tries.
				while (true)
				{
					if (_cancel)
						return canceled;
					var mirror = mirrors.Find(m => m.IsValid);
					if (mirror == null)
						throw new Exception("No valid mirror left");
					if (Download(outdated[i], mirror, i, outdated.Count))
					{
						mirror.Succeeded();
						break;
					}
					// A canceled download returns false too; checking again here keeps it from
					// counting against the mirror.
					if (_cancel)
						return canceled;
					// the failed mirror goes last, so the next valid one is tried first
					mirror.Failed();
					mirrors.Remove(mirror);
					mirrors.Add(mirror);
				}
			}

			LogAction("Installing files");
			// Reached only after every outdated file downloaded and matched its checksum; a failed
			// move stops the run with an error.
			foreach (var file in outdated)
				if (!file.Commit())
					throw new Exception(String.Format("Failed to install {0}", file));

			// Records every listed file, not only the downloaded ones, with its expected checksum,
			// so the next run uses these values instead of hashing.
			var writer = new MyGzipStream(File.Create(localFile), CompressionMode.Compress);
			try
			{
				writer.WriteUInt(newVersion.Major);
				writer.WriteUInt(newVersion.Minor);
				writer.WriteUInt(newVersion.Build);
				writer.WriteUInt(newVersion.Internal);
				writer.WriteInt(files.Count);
				foreach (var file in files)
				{
					writer.WriteString(file.ToString());
					writer.WriteString(file.ExpectedChecksum);
				}
			}
			finally
			{
				writer.Close();
			}
			LogAction("cRPG v{0} is up-to-date", newVersion);
			return cleanInstall ? CompleteType.Installed : CompleteType.Updated;
		}

		/// <summary>
		/// Downloads and unpacks one file from a mirror. False when the download fails, is
		/// canceled or does not match its checksum.
		/// </summary>
		private bool Download(cRPGFile file, cRPGMirror mirror, int index, int count)
		{
			LogAction("Downloading {0} from {1}", file, mirror);
			try
			{
				using (var client = new MyWebClient())
				using (var input = client.OpenRead(mirror.Address + file.DownloadPath))
				using (var output = File.Create(file.TempCompressedFilePath))
				{
					long length;
					// A missing or unparsable Content-Length leaves length at 0, and per-file
					// progress then stays at 0.
					long.TryParse(client.ResponseHeaders["Content-Length"], out length);
					long done = 0;
					byte[] buffer = new byte[32768];
					int read;
					while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
					{
						if (_cancel)
							return false;
						output.Write(buffer, 0, read);
						done += read;
						int progress = length > 0 ? (int)Math.Min(100, done * 100 / length) : 0;
						OnProgressChanged(FileProgressChanged, progress, file.ToString());
						// Total progress counts finished files as 100 each: file index 1 of 4 at
						// 50% gives (100 + 50) / 4 = 37.
						OnProgressChanged(TotalProgressChanged, (index * 100 + progress) / count, null);
					}
				}
				file.Decompress();
				if (file.IsUpdated(null))
					return true;
				// The unpacked copy is removed on mismatch; a retry recreates it at the same temp
				// path.
				File.Delete(file.TempFilePath);
				LogAction("Checksum of {0} does not match", file);
			}
			catch (Exception ex)
			{
				LogAction("Download of {0} failed ({1})", file, ex.Message);
			}
			return false;
		}

		private static string[] Lines(string text)
		{
			// Splits on both CR and LF and drops empty entries, so CRLF, LF and blank lines all
			// work.
			return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
		}

		private void LogAction(string format, params object[] args)
		{
			if (ActionLogged != null)
				ActionLogged(this, new cRPGUpdaterActionLoggedEventArgs(String.Format(format, args)));
		}

		private void OnProgressChanged(EventHandler<cRPGUpdaterProgressChangedEventArgs> handler, int progress, string text)
		{
			if (handler != null)
				handler(this, new cRPGUpdaterProgressChangedEventArgs(progress, text));
		}

		private void OnCompleted(cRPGUpdaterCompletedEventArgs e)
		{
			if (Completed != null)
				Completed(this, e);
		}
	}
}
