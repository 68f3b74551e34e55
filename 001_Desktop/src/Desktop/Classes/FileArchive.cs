using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Desktop.Classes
{
    /// <summary>
    /// The archive a collector export writes (export.syrevex, clientID.syrevex): a zip file that
    /// holds each file under its own name.
    /// </summary>
    public class FileArchive
    {
        private readonly string m_Path;

        public List<FileObject> Files = new List<FileObject>();

        public FileArchive(string path)
        {
            m_Path = path;
        }

        /// <summary>
        /// Writes the files that exist into a new archive at the path; compress chooses between
        /// deflated and stored entries.
        /// </summary>
        public void Save(bool compress)
        {
            if (File.Exists(m_Path))
                File.Delete(m_Path);
            using (ZipArchive zip = ZipFile.Open(m_Path, ZipArchiveMode.Create))
            {
                foreach (FileObject f in Files)
                {
                    if (File.Exists(f.FilePath))
                        zip.CreateEntryFromFile(f.FilePath, Path.GetFileName(f.FilePath), compress ? CompressionLevel.Optimal : CompressionLevel.NoCompression);
                }
            }
        }

        /// <summary>
        /// Writes every file of the archive into the folder, replacing files of the same name.
        /// </summary>
        public void ExtractTo(string dir)
        {
            Directory.CreateDirectory(dir);
            using (ZipArchive zip = ZipFile.OpenRead(m_Path))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                    entry.ExtractToFile(Path.Combine(dir, Path.GetFileName(entry.FullName)), true);
            }
        }
    }

    public class FileObject
    {
        public string FilePath;

        public FileObject(string path)
        {
            FilePath = path;
        }
    }
}
