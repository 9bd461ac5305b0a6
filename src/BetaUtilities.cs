/*
 * Extracts every entry of a zip archive under a target folder, using the current directory when
 * the path is null or empty.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;

namespace cRPGLauncher
{
    static class BetaUtilities
    {
        internal static void Decompress(string path, string zipFile)
        {
            // root is made absolute and ends with a separator, so the prefix test below cannot
            // accept a sibling folder such as "out2" for a target "out".
            string root = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                root += Path.DirectorySeparatorChar;
            using (ZipArchive archive = ZipFile.OpenRead(zipFile))
            {
                foreach (ZipArchiveEntry file in archive.Entries)
                {
                    // An entry that climbs out with ".." or is absolute resolves outside root and
                    // aborts the extraction with IOException. Entries already extracted stay on
                    // disk.
                    string completeFileName = Path.GetFullPath(Path.Combine(path, file.FullName));
                    if (!completeFileName.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Archive entry is outside the target directory: " + file.FullName);
                    }
                    if (file.Name == "") // Assuming Empty for Directory
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(completeFileName));
                    }
                    else
                    {
                        // Existing files are overwritten, and a parent folder with no entry of its own is created.
                        Directory.CreateDirectory(Path.GetDirectoryName(completeFileName));
                        file.ExtractToFile(completeFileName, true);
                    }
                }
            }
        }
    }
}
