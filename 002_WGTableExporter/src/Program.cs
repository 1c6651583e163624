/*
 * Exports the contents of a .dat archive to plain files through a command-line entry point. Main
 * reads the optional entry path and table name into static filter fields, parses the archive with
 * EdataManager and hands it to ExportDataFile. That method walks every archive entry and picks an
 * exporter by entry type: ndfbin classes become one XML file per class, localization entries
 * become CSV, and textures become DDS. The filter fields must be set before the export starts,
 * because every exporter reads them rather than taking them as parameters.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using moddingSuite.BL;
using moddingSuite.BL.Ndf;
using moddingSuite.BL.TGV;
using moddingSuite.Model.Edata;
using moddingSuite.Model.Ndfbin;
using moddingSuite.Model.Ndfbin.Types;
using moddingSuite.Model.Ndfbin.Types.AllTypes;
using moddingSuite.Model.Textures;

namespace WGTableExporter
{
    public class Program
    {
        /// <summary>
        /// Null means no filter. When set, each is compared with ordinal string equality, so
        /// matching is case-sensitive.
        /// </summary>
        private static string _singleFile, _singleTable;

        public static void Main(string[] args)
        {
            if ( args.Length == 0 )
            {
                Console.WriteLine("Usage: WGTableExporter.exe <file.dat> [<file.ndfbin|file.dic>] [<tablename>]");
                Console.WriteLine("For data (.ndfbin) entries:");
                Console.WriteLine("    An xml file will be created with the same name as the table");
                Console.WriteLine("    If no third argument is specified, all tables will be exported");
                Console.WriteLine("For localization (.dic) entries:");
                Console.WriteLine("    A csv file will be created with the same name as the table");
                Console.WriteLine("    The third argument has no meaning (the entire entry is always exported)");
                Console.WriteLine("For texture (.tgv) entries:");
                Console.WriteLine("    A dds file will be created with the same name as the texture");
                Console.WriteLine("All files are created in a folder named after the .dat file they came from");
                Console.WriteLine(" and will maintain the same folder structure as they originally had in the .dat");
                Console.WriteLine("If the second argument is not provided, the entire .dat file will be exported");
                Console.WriteLine("ZZ_Win.dat appears to have a .shc file that confuses the moddingSuite library,");
                Console.WriteLine(" so any errors about that file may be safely ignored.");
                Console.WriteLine();
                Console.WriteLine("Note that names are case-sensitive - TAmmunition is not tammunition,");
                Console.WriteLine(" and that for .ndfbin/.dic/etc files you need the entire path to the file");
                Console.WriteLine(" e.g. pc\\ndf\\patchable\\gfx\\everything.ndfbin");

                return;
            }
            if ( !File.Exists(args[0]) )
            {
                Console.WriteLine("The specified file {0} does not exist", args[0]);
                return;
            }
            if ( args.Length > 1 )
                _singleFile = args[1];
            if ( args.Length > 2 )
                _singleTable = args[2];
            
            // The output root is the .dat name without extension, relative to the current working
            // directory, so "data/ZZ_Win.dat" exports into "ZZ_Win".
            var dat = new EdataManager(args[0]);
            dat.ParseEdataFile();
            ExportDataFile(dat, Path.GetFileNameWithoutExtension(args[0]));
        }

        private static void ExportDataFile(EdataManager file, string rootDir)
        {
            foreach ( var edataFile in file.Files )
            {
                // Entry paths must match the whole stored path exactly, for example
                // pc\ndf\patchable\gfx\everything.ndfbin.
                if ( (_singleFile != null) && (_singleFile != edataFile.Path) )
                    continue;
                // GetDirectoryName returns null for a root path, and the empty fallback then keeps
                // dir equal to rootDir.
                var dir = Path.Combine(rootDir, Path.GetDirectoryName(edataFile.Path) ?? "");
                // Stored entry paths can contain segments such as "..". Any entry whose target
                // folder resolves outside rootDir is reported and skipped before any directory is
                // created.
                if ( !IsInsideFolder(dir, rootDir) )
                {
                    Console.WriteLine("Skipping {0}: its path lies outside the output folder", edataFile.Path);
                    continue;
                }
                if ( !Directory.Exists(dir) )
                    Directory.CreateDirectory(dir);
                // Only InvalidDataException is caught and reported per entry. Any other exception
                // leaves the loop and ends the export.
                try
                {
                    if ( edataFile.FileType == EdataFileType.Ndfbin )
                    {
                        var ndf = new NdfbinReader().Read(file.GetRawData(edataFile));
                        // The ndfbin name without its extension becomes a folder, and each class
                        // in it is written inside that folder.
                        ExportNdf(ndf, Path.Combine(dir, Path.GetFileNameWithoutExtension(edataFile.Name)));
                    }
                    else if ( edataFile.FileType == EdataFileType.Localization )
                    {
                        var loc = new TradManager(file.GetRawData(edataFile));
                        ExportLocalizationTable(loc, Path.Combine(dir, Path.GetFileNameWithoutExtension(edataFile.Name) + ".csv"));
                    }
                    else if ( edataFile.FileType == EdataFileType.Texture )
                    {
                        var tgv = new TgvReader().Read(file.GetRawData(edataFile));
                        var data = new TgvDDSWriter().CreateDDSFile(tgv);
                        // FileMode.Create overwrites an existing DDS of the same name. The file
                        // name comes from the entry Path, whereas the other branches use Name.
                        using ( var stream = new FileStream(Path.Combine(dir, Path.GetFileNameWithoutExtension(edataFile.Path) + ".dds"), FileMode.Create) )
                        {
                            stream.Write(data, 0, data.Length);
                            stream.Flush();
                        }
                    }
                }
                catch (InvalidDataException)
                {
                    Console.WriteLine("An internal error was encountered while trying to read {0}!", edataFile.Path);
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute, trailing separators are trimmed, and exactly one separator
        /// is appended before a case-insensitive prefix test. With base "Game", "Game\x" becomes
        /// "...\Game\x\" and passes. "Game2" becomes "...\Game2\", which does not start with
        /// "...\Game\" and fails. An empty path or base is treated as ".".
        /// </summary>
        private static bool IsInsideFolder(string path, string baseDir)
        {
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir).TrimEnd(separators) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path).TrimEnd(separators) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        private static void ExportNdf(NdfBinary entry, string outputDir)
        {
            foreach ( var table in entry.Classes )
            {
                if ( (_singleTable != null) && (_singleTable != table.Name) )
                    continue;
                // The folder is created only once a class passes the filter, so a table name that
                // matches nothing leaves no folder behind.
                if ( !Directory.Exists(outputDir) )
                    Directory.CreateDirectory(outputDir);
                ExportNdfTable(table, Path.Combine(outputDir, table.Name + ".xml"));
            }
        }

        /// <summary>
        /// Builds a root element named after the class with an "s" appended, so TAmmunition gives
        /// TAmmunitions. Each instance becomes a child element that carries its id attribute and
        /// one element per property value.
        /// </summary>
        private static void ExportNdfTable(NdfClass table, string outputFilename)
        {
                var output = new XDocument();
                var outputRoot = new XElement(table.Name + "s");
                output.Add(outputRoot);
                foreach ( var instance in table.Instances )
                {
                    var instanceObj = new XElement(table.Name);
                    instanceObj.Add(new XAttribute("id", instance.Id));
                    foreach ( var propertyValue in instance.PropertyValues )
                    {
                        if ( propertyValue.Value is NdfCollection )
                        {
                            var collection = propertyValue.Value as NdfCollection;
                            var collObj = new XElement(propertyValue.Property.Name);
                            // Each collection item becomes a "collectionelement" child, so list
                            // properties keep their order instead of being joined into one string.
                            foreach ( CollectionItemValueHolder item in collection )
                                collObj.Add(new XElement("collectionelement", item.Value));
                            instanceObj.Add(collObj);
                        }
                        else
                        {
                            // Non-collection values are passed as element content, so the XML
                            // holds their string form.
                            instanceObj.Add(new XElement(propertyValue.Property.Name, propertyValue.Value));
                        }
                    }
                    outputRoot.Add(instanceObj);
                }
                output.Save(outputFilename);
        }

        /// <summary>
        /// Writes one line per entry as "HashView, Content". The content is not quoted, so commas
        /// inside it are not escaped in the CSV.
        /// </summary>
        private static void ExportLocalizationTable(TradManager table, string outputFilename)
        {
            var writer = new StreamWriter(outputFilename);
            foreach ( var line in table.Entries )
                writer.WriteLine("{0}, {1}", line.HashView, line.Content);
            writer.Flush();
            writer.Dispose();
        }
    }
}
