/*
 * Exports the content of an archive file as XML patches, one file per object instance. Apply reads
 * optional filters for one content file path and one class name. ExportDataFile then builds a
 * folder for each .ndfbin file under a root named after the archive, and ExportNdf adds one folder
 * per class under it. ExportNdfInstance writes each instance as an ndfpatch element holding match
 * conditions and a full set of changes. The static helpers that serialise properties and values
 * are also used by Diff, so both actions emit the same change format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using moddingSuite.BL;
using moddingSuite.BL.Ndf;
using moddingSuite.Model.Edata;
using moddingSuite.Model.Ndfbin;
using moddingSuite.Model.Ndfbin.Types.AllTypes;

namespace WGPatcher.Actions
{
    public class Dump : Action
    {
        /// <summary>
        /// When set, only the content file whose path is exactly equal to this value is dumped.
        /// </summary>
        public string SingleContentFile { get; set; }
        /// <summary>
        /// When set, only the class with exactly this name is dumped, in every content file that is
        /// processed.
        /// </summary>
        public string SingleClass { get; set; }

        public Dump() : base(1)
        {
        }

        /// <summary>
        /// args[0] is the archive path. The optional args[1] and args[2] set the content file and
        /// class filters, so a class filter can only be given together with a file filter.
        /// </summary>
        public override void Apply(string[] args)
        {
            if (args.Length > 1)
                SingleContentFile = args[1];
            if (args.Length > 2)
                SingleClass = args[2];

            ExportData(args[0]);
        }

        public override IList<string> Help()
        {
            var lines = new List<string>();
            lines.Add("dump file.dat [path\\to\\file.ndfbin [TClass]]");
            lines.Add(" Extracts the contents of a specified .DAT file ");
            lines.Add(" A folder structure will be created in the same folder as this executable");
            lines.Add(" with one .xml file per instance per table in the .DAT file");
            lines.Add(" You can optionally specify a single ndfbin file and a single class to dump");
            
            return lines;
        }


        private void ExportData(string filePath)
        {
            var ourDat = new EdataManager(filePath);
            ourDat.ParseEdataFile();

            // The archive's file name without its extension becomes the root output folder,
            // relative to the working directory. For example, data.dat gives the root folder data.
            ExportDataFile(ourDat, Path.GetFileNameWithoutExtension(filePath));
        }

        private void ExportDataFile(EdataManager file, string firstDir)
        {
            foreach (EdataContentFile ecf in file.Files.Where(f => f.Path.ToLower().EndsWith(".ndfbin")))
            {
                if (SingleContentFile != null && ecf.Path != SingleContentFile)
                    continue;

                Console.WriteLine("Dumping {0}", ecf.Path);

                string path = Path.Combine(firstDir, Path.GetDirectoryName(ecf.Path) ?? "");
                string ndfOutputDir = Path.Combine(path, Path.GetFileNameWithoutExtension(ecf.Path));

                // Content files whose computed folder would resolve outside the root are skipped
                // with a warning.
                if (!IsWithinDirectory(firstDir, ndfOutputDir))
                {
                    Console.WriteLine("WARNING: Content file {0} would be written outside of {1}; it will be ignored", ecf.Path, firstDir);
                    continue;
                }

                // Only the parent folder is created here. The content file's own folder comes into
                // being when ExportNdf creates a class folder inside it, because CreateDirectory
                // also creates any missing parent folders.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                try
                {
                    // Only content files of the Normal type are parsed. A read that fails with
                    // InvalidDataException is logged, and the loop moves on to the next file.
                    if (ecf.FileType == EdataFileType.Normal)
                    {
                        NdfBinary entry = new NdfbinReader().Read(file.GetRawData(ecf));
                        ExportNdf(entry, ecf.Path, ndfOutputDir);
                    }
                }
                catch (InvalidDataException)
                {
                    Console.WriteLine("An internal error was encountered while trying to read {0}", ecf.Path);
                }
            }
        }

        private void ExportNdf(NdfBinary entry, string ndfbinPath, string outputDir)
        {
            foreach (NdfClass c in entry.Classes)
            {
                if (SingleClass != null && c.Name != SingleClass)
                    continue;

                Console.WriteLine(" - {0} ({1} instances)", c.Name, c.Instances.Count);
                // Each class gets its own folder, named after the class, inside the content file's
                // folder.
                string outputFilename = Path.Combine(outputDir, c.Name);

                if (!IsWithinDirectory(outputDir, outputFilename))
                {
                    Console.WriteLine("WARNING: Class {0} would be written outside of {1}; it will be ignored", c.Name, outputDir);
                    continue;
                }

                if (!Directory.Exists(outputFilename))
                {
                    Directory.CreateDirectory(outputFilename);
                }

                ExportNdfTable(c, ndfbinPath, outputFilename);
            }
        }

        /// <summary>
        /// Checks whether path resolves to baseDir itself or to something below it. Both paths are
        /// made absolute and end with one trailing separator, so "out" does not count as containing
        /// "outer". For example, a root of C:\x\out\ is not a prefix of C:\x\outer\. An empty
        /// argument stands for the current folder, and the comparison ignores case.
        /// </summary>
        private static bool IsWithinDirectory(string baseDir, string path)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir).TrimEnd(separators) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path).TrimEnd(separators) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void ExportNdfTable(NdfClass table, string ndfbinPath, string outputFilename)
        {
            foreach (NdfObject obj in table.Instances)
            {
                XDocument xml = new XDocument();
                XElement root = new XElement("wargamepatch");
                xml.Add(root);
                root.Add(ExportNdfInstance(obj, ndfbinPath));

                // Each instance is written to <Id>.xml inside the class folder, and an existing
                // file of the same name is overwritten.
                xml.Save(Path.Combine(outputFilename, obj.Id + ".xml"));
            }
        }

        /// <summary>
        /// The patch element records the source content file and class, with match conditions that
        /// can locate this instance again. Under changes, it holds every property value the
        /// instance has, not only those that differ from a default.
        /// </summary>
        internal static XElement ExportNdfInstance(NdfObject obj, string ndfbinPath)
        {
            var xEntry = new XElement("ndfpatch");
            xEntry.Add(new XAttribute("ndf", ndfbinPath));
            xEntry.Add(new XAttribute("table", obj.Class.Name));
            xEntry.Add(new XAttribute("name", obj.Class.Name + " " + obj.Id));

            xEntry.Add(new XElement("matchconditions"));
            xEntry.Element("matchconditions").Add(SaveInstanceMatchConditions(obj, ndfbinPath));

            xEntry.Add(new XElement("changes"));

            foreach (NdfPropertyValue pv in obj.PropertyValues)
            {
                xEntry.Element("changes").Add(SaveNdfProperty(pv, ndfbinPath));
            }

            return xEntry;
        }

        /// <summary>
        /// A match property missing from the instance is logged and left out, so the result can
        /// hold fewer conditions than Config lists. "__order" is written as the instance's index in
        /// its class's instance list.
        /// </summary>
        internal static IEnumerable<XElement> SaveInstanceMatchConditions(NdfObject obj, string ndfbinPath)
        {
            List<XElement> rescoll = new List<XElement>();

            foreach (string prop in Config.GetMatchProperties(ndfbinPath, obj.Class.Name))
            {
                XElement mc = new XElement("matchcondition");
                mc.Add(new XAttribute("property", prop));
                if (prop == "__order")
                {
                    mc.Add(obj.Class.Instances.IndexOf(obj).ToString());
                    rescoll.Add(mc);
                    continue;
                }

                if (!obj.PropertyValues.Any(pv => pv.Property.Name == prop))
                {
                    Console.WriteLine("ERROR: Instance with ID {0} in {1} is missing default match condition property {2}", obj.Id, obj.Class.Name, prop);
                    continue;
                }

                mc.Add(SaveNdfValue(obj.PropertyValues.Single(pv => pv.Property.Name == prop).Value, ndfbinPath));

                rescoll.Add(mc);
            }

            return rescoll;
        }

        /// <summary>
        /// A list property becomes a clear operation followed by one append per item, each append
        /// carrying that item's type. This rebuilds the whole list rather than editing single
        /// items. Any other value becomes a single set operation.
        /// </summary>
        internal static IEnumerable<XElement> SaveNdfProperty(NdfPropertyValue pv, string ndfbinPath)
        {

            List<XElement> rescoll = new List<XElement>();

            if (pv.Value is NdfCollection)
            {
                NdfCollection coll = (NdfCollection)pv.Value;
                XElement change = new XElement("change");
                change.Add(new XAttribute("property", pv.Property.Name));
                change.Add(new XAttribute("operation", "clear"));
                rescoll.Add(change);

                foreach (CollectionItemValueHolder civh in coll)
                {
                    change = new XElement("change");
                    change.Add(new XAttribute("property", pv.Property.Name));
                    change.Add(new XAttribute("type", civh.Value.Type));
                    change.Add(new XAttribute("operation", "append"));
                    change.Add(SaveNdfValue(civh.Value, ndfbinPath));

                    rescoll.Add(change);
                }
            }
            else
            {
                XElement change = new XElement("change");
                change.Add(new XAttribute("property", pv.Property.Name));
                change.Add(new XAttribute("operation", "set"));
                change.Add(new XAttribute("type", pv.Type));
                change.Add(SaveNdfValue(pv.Value, ndfbinPath));
                rescoll.Add(change);
            }

            return rescoll;
        }

        /// <summary>
        /// Returns the content to place inside an XML element. An object reference with a resolved
        /// class gives a reference element, a map gives a map element, and any other value gives
        /// its string form.
        /// </summary>
        private static object SaveNdfValue(NdfValueWrapper value, string ndfbinPath)
        {
            object xmlAppend;

            if (value is NdfObjectReference)
            {
                var inst = (NdfObjectReference)value;
                // A reference with no resolved class returns null, which XContainer.Add ignores,
                // so the enclosing element is written with no value.
                if (inst.Class == null)
                    xmlAppend = null;
                else
                {
                    XElement xmlValueReference = new XElement("reference");
                    xmlValueReference.Add(new XAttribute("table", inst.Class.Name));
                    xmlValueReference.Add(new XElement("matchconditions"));

                    // A reference is identified by the match conditions of the instance it points
                    // to, and those conditions use the same rules as SaveInstanceMatchConditions.
                    // Because each condition value goes back through SaveNdfValue, a key that is
                    // itself a reference nests a further reference element.
                    foreach (string prop in Config.GetMatchProperties(ndfbinPath, inst.Class.Name))
                    {
                        XElement mc = new XElement("matchcondition");
                        mc.Add(new XAttribute("property", prop));
                        if (prop == "__order")
                        {
                            mc.Add(inst.Instance.Class.Instances.IndexOf(inst.Instance).ToString());
                            xmlValueReference.Element("matchconditions").Add(mc);
                            continue;
                        }

                        if (!inst.Instance.PropertyValues.Any(pv => pv.Property.Name == prop))
                        {
                            Console.WriteLine("ERROR: Instance with ID {0} in {1} is missing default match condition property {2}", inst.Instance.Id, inst.Class.Name, prop);
                            continue;
                        }

                        mc.Add(SaveNdfValue(inst.Instance.PropertyValues.Single(pv => pv.Property.Name == prop).Value, ndfbinPath));

                        xmlValueReference.Element("matchconditions").Add(mc);
                    }

                    xmlAppend = xmlValueReference;
                }

            }
            else if (value is NdfMap)
            {
                XElement xmlMap = new XElement("map");
                xmlMap.Add(new XElement("key"));
                xmlMap.Add(new XElement("value"));

                // The key and the value each carry their own type attribute. The map's value is
                // read through MapValueHolder, while the key is read directly from its holder.
                xmlMap.Element("key").Add(SaveNdfValue(((NdfMap)value).Key.Value, ndfbinPath));
                xmlMap.Element("key").Add(new XAttribute("type", ((NdfMap)value).Key.Value.Type.ToString()));
                xmlMap.Element("value").Add(SaveNdfValue(((MapValueHolder)((NdfMap)value).Value).Value, ndfbinPath));
                xmlMap.Element("value").Add(new XAttribute("type", ((MapValueHolder)((NdfMap)value).Value).Value.Type.ToString()));

                xmlAppend = xmlMap;
            }
            else
            {
                xmlAppend = value.ToString();
            }
            return xmlAppend;
        }
    }
}
