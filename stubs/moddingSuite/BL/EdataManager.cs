// Stand-in for the moddingSuite library (see README.md): an archive is a zip file, read through
// System.IO.Compression.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using moddingSuite.Model.Edata;

namespace moddingSuite.BL
{
    public class EdataManager
    {
        private readonly string _path;
        private byte[] _data;

        /// <summary>
        /// The content files in archive order.
        /// </summary>
        public List<EdataContentFile> Files { get; } = new List<EdataContentFile>();

        public EdataManager(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Reads the archive into memory and lists its entries. Throws NotSupportedException when
        /// the file is not an archive.
        /// </summary>
        public void ParseEdataFile()
        {
            _data = File.ReadAllBytes(_path);
            Files.Clear();
            try
            {
                using (var zip = new ZipArchive(new MemoryStream(_data), ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        if (!entry.FullName.EndsWith("/"))
                            Files.Add(new EdataContentFile(entry.FullName));
                    }
                }
            }
            catch (InvalidDataException e)
            {
                throw new NotSupportedException(_path + " is not an archive: " + e.Message, e);
            }
        }

        public byte[] GetRawData(EdataContentFile file)
        {
            using (var zip = new ZipArchive(new MemoryStream(_data), ZipArchiveMode.Read))
            using (var stream = zip.GetEntry(file.Path).Open())
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Rewrites the entry's content in the archive file on disk, keeping its place.
        /// </summary>
        public void ReplaceFile(EdataContentFile file, byte[] content)
        {
            using (var fs = new FileStream(_path, FileMode.Open, FileAccess.ReadWrite))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Update))
            using (var stream = zip.GetEntry(file.Path).Open())
            {
                stream.SetLength(0);
                stream.Write(content, 0, content.Length);
            }
            _data = File.ReadAllBytes(_path);
        }
    }
}
