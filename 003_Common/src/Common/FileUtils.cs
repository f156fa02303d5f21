using System;
using System.Collections.Generic;
using System.IO;

namespace Common
{
    /// <summary>
    /// Attachments travel to the clinical system as files in one temporary folder, removed again
    /// once the record is filed.
    /// </summary>
    public static class FileUtils
    {
        public static string MireToTempFolder
        {
            get
            {
                var folder = Path.Combine(Path.GetTempPath(), "MireTo");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// Writes the bytes to a new file in the temporary folder, keeping the extension of the
        /// given name, and returns its full path.
        /// </summary>
        public static string CreateTempFileFromBinary(byte[] content, string name)
        {
            var file = Path.Combine(MireToTempFolder, Guid.NewGuid().ToString("N") + Path.GetExtension(name ?? string.Empty));
            File.WriteAllBytes(file, content ?? new byte[0]);
            return file;
        }

        /// <summary>
        /// Deletes the listed files that lie in the temporary folder; anything else is left alone.
        /// </summary>
        public static void ClearTemporaryFiles(IEnumerable<string> files)
        {
            var folder = Path.GetFullPath(MireToTempFolder);
            foreach (var file in files ?? new string[0])
            {
                if (string.IsNullOrEmpty(file)) continue;
                var path = Path.GetFullPath(file);
                if (path.StartsWith(folder, StringComparison.Ordinal) && File.Exists(path)) File.Delete(path);
            }
        }
    }
}
