/*
 * Checks that FormMain.UpdateMisc rewrites the favourite servers in the Warband profiles file when
 * the previously recorded launcher version is old. Profiles writes a complete version 10 file with
 * BinaryFileWriter and returns its bytes. Migrate places given bytes under a temporary APPDATA,
 * runs UpdateMisc for a chosen old version and returns the file from disk, so expected and actual
 * profiles are compared byte for byte.
 */
using System;
using System.IO;
using cRPGLauncher;
using Xunit;

namespace cRPGLauncher.Tests
{
	[Collection("FormMain")]
	public class ProfileTests
	{
		/// <summary>
		/// A version 10 profiles.dat with one profile and the given favourite servers ("ip:port").
		/// </summary>
		private static byte[] Profiles(string folder, params string[] favorites)
		{
			// Every call writes the same file name and reads it back, so callers keep the returned
			// bytes rather than the file.
			string path = Path.Combine(folder, "expected.dat");
			var w = new BinaryFileWriter(path);
			w.Int32(10);
			w.Int32(0);
			w.Int32(1);
			w.String("Player");
			w.Int32(1);
			w.Int32(2);
			for (int i = 0; i < 4; ++i)
				w.UInt64(0x1234567890UL + (ulong)i);
			w.Int32(favorites.Length);
			foreach (string favorite in favorites)
			{
				// Each favourite is written as host, a fixed value, port and fixed filler fields;
				// only host and port change between calls.
				w.String(favorite.Split(':')[0]);
				w.Int32(50);
				w.Int32(int.Parse(favorite.Split(':')[1]));
				w.Int32(0);
				w.UInt64(0);
				w.Int32(0);
				foreach (string text in new[] { "cRPG EU", "cRPG", "", "Battle" })
					w.String(text);
				for (int i = 0; i < 8; ++i)
					w.Int32(i);
				w.Int32(1);
				w.Int32(7);
			}
			w.Int32(0);
			w.Int32(0);
			for (int i = 0; i < 8; ++i)
				w.Int32(0);
			w.Close();
			return File.ReadAllBytes(path);
		}

		private static byte[] Migrate(string folder, string oldVersion, byte[] profiles)
		{
			string path = Path.Combine(folder, "Mount&Blade Warband", "profiles.dat");
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, profiles);
			// APPDATA is pointed at the temp folder so FormMain finds the profiles file under
			// Mount&Blade Warband beneath it.
			Environment.SetEnvironmentVariable("APPDATA", folder);
			using (var form = new FormMain(false, false, false, false, false, false, oldVersion, true))
				form.UpdateMisc();
			return File.ReadAllBytes(path);
		}

		[Fact]
		public void UpdatingFromBefore0812MovesTheFavoriteServers()
		{
			string folder = TempFolder.Create();
			var before = Profiles(folder, "203.0.113.10:7140", "198.51.100.7:7140", "203.0.113.10:7144");
			Assert.Equal(Profiles(folder, "203.0.113.20:7140", "198.51.100.7:7140", "203.0.113.20:7144"), Migrate(folder, "0.8.5", before));
			// With 0.8.12 recorded as the old version no migration applies, so the file must come
			// back unchanged.
			Assert.Equal(before, Migrate(folder, "0.8.12", before));
			// an old address whose new one is already a favourite is removed
			Assert.Equal(Profiles(folder, "203.0.113.20:7141"), Migrate(folder, "0.7.0", Profiles(folder, "203.0.113.10:7141", "203.0.113.20:7141")));
		}
	}
}
