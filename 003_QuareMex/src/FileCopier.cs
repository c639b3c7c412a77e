/*
 * Copies every file under an extraction directory into the application directory, keeping
 * subfolder structure and overwriting existing files. Files named Local_Settings.ini, dbconfig,
 * dbconfig.ini, QuareMex.exe or update.sql are skipped at any depth. Relative paths are computed
 * with Uri arithmetic against the extraction root.
 */
using System;
using System.IO;

namespace QuareMex
{
    internal static class FileCopier
    {
        /// <summary>复制解压目录到应用目录。dbconfig 始终保留、不覆盖。跳过更新器自身、update.sql。</summary>
        public static void CopyAllFromExtractDir(string extractDir, string appDir)
        {
            foreach (string sourceFile in Directory.GetFiles(extractDir, "*.*", SearchOption.AllDirectories))
            {
                string relativePath = GetRelativePath(extractDir, sourceFile);
                string fileName = Path.GetFileName(relativePath);

                // Matching is on file name only and ignores case, so a dbconfig in any subfolder
                // is skipped too.
                if (fileName.Equals("Local_Settings.ini", StringComparison.OrdinalIgnoreCase)) continue;
                if (fileName.Equals("dbconfig", StringComparison.OrdinalIgnoreCase) ||
                    fileName.Equals("dbconfig.ini", StringComparison.OrdinalIgnoreCase)) continue;
                if (fileName.Equals("QuareMex.exe", StringComparison.OrdinalIgnoreCase)) continue;
                if (fileName.Equals("update.sql", StringComparison.OrdinalIgnoreCase)) continue;

                string destFile = Path.Combine(appDir, relativePath);
                string destDir = Path.GetDirectoryName(destFile);
                if (!Directory.Exists(destDir))
                    Directory.CreateDirectory(destDir);
                // The overwrite flag replaces existing files; destination folders are created
                // first, or the copy would fail.
                File.Copy(sourceFile, destFile, true);
            }
        }

        private static string GetRelativePath(string root, string fullPath)
        {
            // Without a trailing separator the root's last folder is treated as a file name. For
            // example, root C:\x\ext with C:\x\ext\a\b.dll gives a\b.dll only once the separator
            // is added.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root = root + Path.DirectorySeparatorChar;
            // MakeRelativeUri escapes characters such as spaces to %20, so the result is unescaped
            // before '/' is mapped back to the platform separator.
            return Uri.UnescapeDataString(new Uri(root).MakeRelativeUri(new Uri(fullPath)).ToString()).Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
