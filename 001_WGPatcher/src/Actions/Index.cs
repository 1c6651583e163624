/*
 * Builds a CSV catalog that maps each file path found inside the game's .dat archives to the
 * archive that last supplied it. ExportData walks a chain of patch directories and parses each
 * recognized .dat with EdataManager. It hands each parsed archive to ExportDataFile, which records
 * every entry in the shared _fileIndex dictionary and recurses into .ppk entries through a
 * temporary file. Later archives overwrite earlier keys, so the index ends up holding the newest
 * source for each path. Apply then writes the index out.
 */
using moddingSuite;
using moddingSuite.BL;
using moddingSuite.Model.Edata;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WGPatcher.Actions
{
    public class Index : Action
    {
        /// <summary>
        /// Scratch file that extracted .ppk bytes are written to; ExportDataFile swaps in a fresh
        /// one during recursion and restores this one afterwards.
        /// </summary>
        private string _tempPath;
        /// <summary>
        /// Only .dat files whose names match one of these, compared case-insensitively, are parsed;
        /// Help lists them too.
        /// </summary>
        private string[] _knownFiles = new string[] { "Data.dat", "DataMap.dat", "NDF_NotFinal.dat", "NDF_Win.dat", "ZZ_1.dat", "ZZ_2.dat", "ZZ_3a.dat", "ZZ_3b.dat", "ZZ_4.dat", "ZZ_Win.dat" };

        public Index() : base(1)
        {

        }

        /// <summary>
        /// args[0] is the game data directory. The output is index.csv in the working directory,
        /// overwritten each run, with one path,source line per entry.
        /// </summary>
        public override void Apply(string[] args)
        {
            this.ExportData(args[0]);
            using (var sw = new StreamWriter("index.csv"))
            {
                foreach (var iitem in _fileIndex)
                {
                    sw.WriteLine("{0},{1}", iitem.Key, iitem.Value);
                }
                sw.Flush();
                sw.Close();
            }
        }

        public override IList<string> Help()
        {
            List<string> ret = new List<string>();
            ret.Add("index wargamedatadirectory");
            ret.Add(" Searches all .dat files under the specified directory to find the newest");
            ret.Add(" version of every file inside those .dat files.");
            ret.Add(" The specified path should be the one containing the '430000210' directory");
            ret.Add(" This mode will automatically follow the chain of patches for newer entries");
            ret.Add(" Produces a file named index.csv when it is done.");
            ret.Add(" As of v2.4, this only reads files with the followning names (case-insentitive):");
            foreach(var filename in _knownFiles)
            {
                ret.Add(" - " + filename.ToUpper());
            }
            return ret;
        }

        /// <summary>
        /// The last write for a key wins, so archives visited later in the chain replace earlier
        /// sources for the same inner path.
        /// </summary>
        Dictionary<string, string> _fileIndex = new Dictionary<string, string>();

        private void ExportData(string filePath)
        {
            _fileIndex.Clear();
            _tempPath = System.IO.Path.GetTempFileName();

            var InitialDirectory = new DirectoryInfo(filePath);
            // The walk starts at the subdirectory that sorts first by name; First throws if the
            // directory has none.
            var LatestivDir = InitialDirectory.EnumerateDirectories().OrderBy(d => d.Name).First();
            while (LatestivDir != null)
            {
                // Find files in LatestivDir (iv-ID)
                foreach (var f in LatestivDir.EnumerateFiles("*.dat"))
                {
                    if (_knownFiles.Select(s => s.ToUpper()).Contains(f.Name.ToUpper()))
                    {
                        var file = new EdataManager(f.FullName);
                        file.ParseEdataFile();
                        this.ExportDataFile(file, "", LatestivDir.Name + "\\" + f.Name);
                    }
                }

                // Find the OP directory in LatestivDir (iv-ID)
                var LatestOvDir = LatestivDir.GetDirectories().FirstOrDefault();
                // The chain ends when the current directory has no subdirectory. Otherwise that
                // first subdirectory's name picks the next directory, looked up as a sibling under
                // the starting directory, so data\A\B leads to data\B.
                if (LatestOvDir == null)
                {
                    break;
                }

                // Find files in LatestOvDir (op-OP)
                foreach (var f in LatestOvDir.EnumerateFiles("*.dat"))
                {
                    if (_knownFiles.Select(s => s.ToUpper()).Contains(f.Name.ToUpper()))
                    {
                        var file = new EdataManager(f.FullName);
                        file.ParseEdataFile();
                        this.ExportDataFile(file, "", LatestivDir.Name + "\\" + LatestOvDir.Name + "\\" + f.Name);
                    }
                }

                // Move to the next iter-ID
                LatestivDir = new DirectoryInfo(Path.Combine(InitialDirectory.FullName, LatestOvDir.Name));
            }

            // Removes the scratch file created by GetTempFileName above.
            File.Delete(_tempPath);
        }

        /// <summary>
        /// Keys are prefix plus entry path. An entry units.ppk in iv1\ZZ_1.dat gets key units.ppk,
        /// and an entry a.ndf nested inside it gets key units.ppk:a.ndf with source iv1\ZZ_1.dat:
        /// followed by the .ppk entry's Name.
        /// </summary>
        private void ExportDataFile(EdataManager file, string prefix, string fileName)
        {
            foreach (var entry in file.Files)
            {
                _fileIndex[prefix + entry.Path] = fileName;
                // A .ppk entry is itself an archive, parsed from its raw bytes; the .ppk's own
                // entry is already indexed above.
                if (entry.Path.ToLower().EndsWith(".ppk"))
                {
                    // Map supplemental file into Data.dat and extract it
                    byte[] data = file.GetRawData(entry);

                    // The temp file is reused for every .ppk at this depth, so old contents are
                    // cleared before writing.
                    if (File.Exists(this._tempPath))
                    {
                        File.Delete(this._tempPath);
                    }

                    using (var fs = new FileStream(this._tempPath, FileMode.OpenOrCreate))
                    {
                        fs.Write(data, 0, data.Length);
                        fs.Flush();
                    }

                    var srcFile = new moddingSuite.BL.EdataManager(this._tempPath);
                    try
                    {
                        srcFile.ParseEdataFile();
                        // Nested .ppk files get their own temp file, as srcFile still reads this one.
                        string outerTempPath = this._tempPath;
                        this._tempPath = System.IO.Path.GetTempFileName();
                        this.ExportDataFile(srcFile, prefix + entry.Path + ":", fileName + ":" + entry.Name);
                        File.Delete(this._tempPath);
                        this._tempPath = outerTempPath;
                    }
                    catch (NotSupportedException)
                    {
                        // A .ppk the parser rejects is reported and skipped instead of stopping
                        // the whole index.
                        Console.WriteLine("Unable to read PPK file " + entry.Name + " in " + fileName);
                    }
                }
            }
        }
    }
}
