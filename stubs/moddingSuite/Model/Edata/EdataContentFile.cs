// Stand-in for the moddingSuite library (see README.md): one content file of an archive.
using System.Linq;

namespace moddingSuite.Model.Edata
{
    public enum EdataFileType
    {
        Unknown,
        Ndfbin,
        Normal = Ndfbin,
        Localization,
        Texture
    }

    public class EdataContentFile
    {
        /// <summary>
        /// The entry's full name as stored in the archive, e.g. pc/ndf/patchable/gfx/everything.ndfbin.
        /// </summary>
        public string Path { get; private set; }
        public string Name { get; private set; }
        public EdataFileType FileType { get; private set; }

        public EdataContentFile(string path)
        {
            Path = path;
            Name = path.Split('/', '\\').Last();
            switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
            {
                case ".ndfbin": FileType = EdataFileType.Ndfbin; break;
                case ".dic": FileType = EdataFileType.Localization; break;
                case ".tgv": FileType = EdataFileType.Texture; break;
                default: FileType = EdataFileType.Unknown; break;
            }
        }
    }
}
