/*
 * Tests version ordering in cRPGVersion and the install checks of cRPGFile. The version test shows
 * that the first differing part decides both Compare and GetDifference. The file tests build each
 * module on a fresh temporary folder, place content at FilePath and TempFilePath, and check how
 * Commit and IsUpdated handle a target outside the module, an empty download, a folder in the way
 * and a file held open.
 */
using System.IO;
using cRPGLauncher;
using Xunit;

namespace cRPGLauncher.Tests
{
	public class ModuleTests
	{
		[Fact]
		public void VersionCompareAndDifferenceGoByTheMostSignificantPart()
		{
			var version = new cRPGVersion("1.2.3.4");
			Assert.Equal(0, version.Compare(new cRPGVersion(1, 2, 3, 4)));
			Assert.Equal(1, version.Compare(new cRPGVersion(0, 9, 9, 9)));
			Assert.Equal(-1, version.Compare(new cRPGVersion(1, 2, 4, 0)));
			// Only the last part differs here, yet Compare still gives 1, so all four parts count.
			Assert.Equal(1, version.Compare(new cRPGVersion(1, 2, 3, 3)));
			Assert.Equal(cRPGVersionDifference.None, version.GetDifference(new cRPGVersion(1, 2, 3, 4)));
			// The second and fourth parts both differ; the result is Minor, named by the more
			// significant of the two.
			Assert.Equal(cRPGVersionDifference.Minor, version.GetDifference(new cRPGVersion(1, 3, 3, 5)));
			Assert.Equal(cRPGVersionDifference.Internal, version.GetDifference(new cRPGVersion(1, 2, 3, 0)));
		}

		[Fact]
		public void CommitRefusesATargetOutsideTheModuleAnEmptyFileAndATargetItCannotReplace()
		{
			string module = Path.Combine(TempFolder.Create(), "Modules", "cRPG") + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(module);

			// The relative name climbs two folders above Modules/cRPG, so the target falls outside
			// the module; Commit must refuse it and still remove the downloaded temp file.
			var outside = new cRPGFile(module, "../../outside.txt", "");
			File.WriteAllText(outside.TempFilePath, "data");
			Assert.False(outside.Commit());
			Assert.False(File.Exists(outside.FilePath));
			Assert.False(File.Exists(outside.TempFilePath));

			var empty = new cRPGFile(module, "module.ini", "");
			File.WriteAllText(empty.FilePath, "installed");
			File.WriteAllText(empty.TempFilePath, "");
			// An empty download fails Commit, and the file it would have replaced is expected to
			// be gone afterwards.
			Assert.False(empty.Commit());
			Assert.False(File.Exists(empty.FilePath));

			// a folder stands where the file goes, so the move fails
			var blocked = new cRPGFile(module, "Data", "");
			Directory.CreateDirectory(blocked.FilePath);
			File.WriteAllText(blocked.TempFilePath, "data");
			Assert.False(blocked.Commit());
		}

		[Fact]
		public void AnInstalledFileThatTheGameHoldsOpenIsStillChecked()
		{
			string module = TempFolder.Create() + Path.DirectorySeparatorChar;
			var file = new cRPGFile(module, "module.ini", "8B04D5E3775D298E78455EFC5CA404D5");
			File.WriteAllText(file.FilePath, "first");
			// The open stream shares only reading, so IsUpdated has to open the file for reading
			// alone; asking for write access would fail while this handle exists.
			using (new FileStream(file.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
				Assert.True(file.IsUpdated(null));
		}
	}
}
