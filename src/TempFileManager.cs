/*
 * Hands out new temp files, which Path.GetTempFileName creates empty, and records them so Cleanup
 * can delete those still present, ignoring failures.
 */
using System.Collections.Generic;
using System.IO;

namespace cRPGLauncher
{
	class TempFileManager
	{
		private static List<string> __createdFiles = new List<string>();

		public static string GetFile()
		{
			var temp = Path.GetTempFileName();
			__createdFiles.Add(temp);
			return temp;
		}

		public static void Cleanup()
		{
			foreach (var file in __createdFiles)
			{
				try
				{
					if (File.Exists(file))
						File.Delete(file);
				}
				catch
				{
				}
			}
			__createdFiles.Clear();
		}
	}
}
