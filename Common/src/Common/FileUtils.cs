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
        /// Deletes the named files from the temporary folder; a path elsewhere only names its file.
        /// </summary>
        public static void ClearTemporaryFiles(IEnumerable<string> files)
        {
            foreach (var file in files ?? new string[0])
            {
                if (string.IsNullOrEmpty(file)) continue;
                var path = Path.Combine(MireToTempFolder, Path.GetFileName(file));
                if (File.Exists(path)) File.Delete(path);
            }
        }
    }
}
