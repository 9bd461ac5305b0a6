/*
 * Represents one file of the install: its target under the install folder, its download path and
 * expected MD5. A download goes to a compressed temp file, Decompress unpacks it into a second
 * temp file and switches checksum checks to that copy, and Commit moves it into place. Both temp
 * paths come lazily from TempFileManager, so reading a temp-path property allocates a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using System.Linq;

namespace cRPGLauncher
{
	public class cRPGFile
	{
		private string _path;
		private string _file;
		private string _downloadPath;
		private string _expectedMD5;
		private string _tempFile;
		private string _tempFileCompressed;
		private bool _decompressed;

		public cRPGFile(string path, string file, string expectedMD5)
		{
			_path = path;
			_file = file;
			// The remote name uses forward slashes and a .gz suffix, so "data\a.txt" is fetched as
			// "data/a.txt.gz".
			_downloadPath = file.Replace('\\','/') + ".gz";
			_expectedMD5 = expectedMD5.ToLowerInvariant();
			_decompressed = false;
		}

		/// <summary>
		/// Returns false for a target outside the install folder, an empty unpacked file or a
		/// failed delete or move.
		/// </summary>
		public bool Commit()
		{
			// move temp file to final path
			if (TempFilePath != null && File.Exists(TempFilePath))
			{
				// target must stay inside the install folder
				if (!IsInsideInstallPath(FilePath))
				{
					File.Delete(TempFilePath);
					return false;
				}
				var dir = Path.GetDirectoryName(FilePath);
				// create dir
				if (!Directory.Exists(dir))
					Directory.CreateDirectory(dir);
				// file doesn't exist - move
				try
				{
					if (File.Exists(FilePath))
						File.Delete(FilePath);

					var file = new FileInfo(TempFilePath);
					if (file.Length > 0)
						File.Move(TempFilePath, FilePath);
					else
					{
						// 0 byte sized file? remove and abort.
						File.Delete(TempFilePath);
						File.Delete(FilePath);
						return false;
					}
				}
				catch
				{
					return false;
				}
			}
			// else => temp file was deleted after download due to checksum error => abort
			return true;
		}

		public void Decompress()
		{
			// Copies in 32 KB chunks; both streams are closed even if reading fails, and such a
			// failure leaves _decompressed false.
			var inputStream = new GZipStream(File.Open(TempCompressedFilePath, FileMode.Open, FileAccess.Read, FileShare.Read), CompressionMode.Decompress);
			var outputStream = File.Open(TempFilePath, FileMode.Create, FileAccess.Write, FileShare.None);

			byte[] buffer = new byte[32768];
			int count = 0;

			try
			{
				while ((count = inputStream.Read(buffer, 0, buffer.Length)) > 0)
				{
					outputStream.Write(buffer, 0, count);
				}
			}
			finally
			{
				outputStream.Close();
				inputStream.Close();
			}

			try
			{
				File.Delete(TempCompressedFilePath);
				// Clearing the path means the next TempCompressedFilePath read allocates a fresh
				// temp file, so a retried download writes there.
				TempCompressedFilePath = null;
			}
			finally
			{
				_decompressed = true;
			}
		}

		public bool IsUpdated(Dictionary<string, string> localChecksums)
		{
			// A missing file counts as outdated. A stored checksum for this name is used when the
			// dictionary has one; otherwise the file is hashed, the unpacked temp copy after
			// Decompress and the installed file before.
			if (!File.Exists(_decompressed ? TempFilePath : FilePath))
				return false;
			string check = localChecksums != null && localChecksums.ContainsKey(_file) ? localChecksums[_file] : Checksum;
			return check.ToLowerInvariant() == this.ExpectedChecksum;
		}

		public override string ToString()
		{
			return _file;
		}

		private bool IsInsideInstallPath(string target)
		{
			// An empty install path means the working directory. The trailing separator keeps
			// "C:\game" from matching "C:\gamex\a"; a name like "..\a.dll" resolves above the base
			// and is rejected.
			string basePath = Path.GetFullPath(String.IsNullOrEmpty(_path) ? "." : _path);
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
				basePath += Path.DirectorySeparatorChar;
			string fullTarget = Path.GetFullPath(target);
			return fullTarget.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Plain concatenation, so the install path must end with a separator to join correctly.
		/// </summary>
		public string FilePath { get { return _path + _file; } }
		public string DownloadPath { get { return _downloadPath; } }
		public string TempFilePath
		{
			get
			{
				if (_tempFile == null)
				{
					_tempFile = TempFileManager.GetFile();
				}
				return _tempFile;
			}
			private set { _tempFile = value; }
		}
		public string TempCompressedFilePath
		{
			get
			{
				if (_tempFileCompressed == null)
				{
					_tempFileCompressed = TempFileManager.GetFile();
				}
				return _tempFileCompressed;
			}
			private set { _tempFileCompressed = value; }
		}
		/// <summary>
		/// Lowercase 32-character hex of the MD5 of whichever copy IsUpdated would check.
		/// </summary>
		public string Checksum
		{
			get
			{
				var md5 = new MD5CryptoServiceProvider();
				StringBuilder sb = new StringBuilder();

				using (var file = new FileStream(_decompressed ? TempFilePath : FilePath, FileMode.Open, FileAccess.Read))
				{
					foreach (byte b in md5.ComputeHash(file))
						sb.Append(b.ToString("x2"));
				}
				return sb.ToString().ToLowerInvariant();
			}
		}
		public string ExpectedChecksum { get { return _expectedMD5; } }
	}
}
