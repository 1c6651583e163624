/*
 * Compares two Edata archives by pairing their ndfbin content files by path, then classes by name,
 * and checking properties by name, printing a console warning for anything in the original that
 * the changed archive lacks. For each original instance it then looks for a counterpart among the
 * same-named class's instances in the changed data through FindMatchingObject. That lookup uses
 * the match properties that Config returns for the file path and class name.
 */
using moddingSuite.BL;
using moddingSuite.BL.Ndf;
using moddingSuite.Model.Edata;
using moddingSuite.Model.Ndfbin;
using moddingSuite.Model.Ndfbin.Types.AllTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace WGPatcher
{
    class Diff
    {
        /// <summary>
        /// Only content files whose path ends in .ndfbin, checked case-insensitively, are
        /// considered. Files, classes and properties that exist only in the changed data are never
        /// visited, because every loop walks the original side.
        /// </summary>
        public void GenerateDiff(string datPathOriginal, string datPathChanged)
        {
            // Setup
            EdataManager datOriginal = new EdataManager(datPathOriginal);
            EdataManager datChanged = new EdataManager(datPathChanged);

            XDocument patch = new XDocument();
            patch.Add(new XElement("wargamepatch"));

            // For every ndfbin archive content file in the original data
            foreach (EdataContentFile efold in datOriginal.Files.Where(f => f.Path.ToLower().EndsWith(".ndfbin")))
            {
                // Paths are compared case-sensitively here, unlike the extension filter, so a file
                // whose path differs only in case counts as missing.
                if (!datChanged.Files.Any(f => f.Path == efold.Path))
                {
                    Console.WriteLine("WARNING: New dat file {0} is missing content file {1}; it will be ignored"
                        , datPathChanged, efold.Path);
                    continue;
                }

                // The Any check above guarantees at least one match, but Single still throws if
                // the changed archive holds two files with this path.
                EdataContentFile efnew = datChanged.Files.Single(f => f.Path == efold.Path);

                // Each side is parsed by its own NdfbinReader from the raw bytes of its own
                // archive.
                NdfBinary ndfBinOrig = new NdfbinReader().Read(
                    datOriginal.GetRawData(efold)
                    );
                NdfBinary ndfBinMod = new NdfbinReader().Read(
                    datChanged.GetRawData(efnew)
                    );
                
                // For every class in the original archive
                foreach (NdfClass cOld in ndfBinOrig.Classes)
                {
                    if (!ndfBinMod.Classes.Any(c => c.Name == cOld.Name))
                    {
                        Console.WriteLine("WARNING: New ndf file {0} is missing class {1}; it will be ignored"
                            , efnew.Path, cOld.Name);
                        continue;
                    }

                    // Classes pair by name, so a duplicate class name in the changed file makes
                    // Single throw.
                    NdfClass cNew = ndfBinMod.Classes.Single(c => c.Name == cOld.Name);

                    // This loop only reports missing properties. Its continue moves on to the next
                    // property, so nothing is excluded from the instance matching below.
                    foreach(NdfProperty pOld in cOld.Properties)
                    {
                        if (!cNew.Properties.Any(p => p.Name == pOld.Name))
                        {
                            Console.WriteLine("WARNING: New ndf file {0} class {1} is missing property {2}; it will be ignored"
                                , efnew.Path, cOld.Name, pOld.Name);
                            continue;
                        }
                    }

                    // The path of the original file, together with the class name, selects the
                    // match rules for every instance of this class.
                    foreach (NdfObject oOld in cOld.Instances)
                    {
                        // Find a matching object in the new data
                        NdfObject oMatch = FindMatchingObject(oOld, cNew.Instances, efold.Path);

                    }
                }
            }
        }

        /// <summary>
        /// Returns the first candidate for which every configured match property passes, or null if
        /// none does. An empty haystack returns null, and an empty property list accepts the first
        /// candidate.
        /// </summary>
        private static NdfObject FindMatchingObject(NdfObject needle, IEnumerable<NdfObject> haystack, string ndfbinPath)
        {
            foreach (NdfObject hay in haystack)
            {
                bool match = true;
                foreach (string prop in Config.GetMatchProperties(ndfbinPath, needle.Class.Name))
                {
                    // The pseudo-property "__order" compares each object's position within its own
                    // class's instance list, so the third old instance can only match the third
                    // new one.
                    if (prop == "__order")
                    {
                        if (needle.Class.Instances.IndexOf(needle) != hay.Class.Instances.IndexOf(hay))
                        {
                            match = false;
                            break;
                        }
                        continue;
                    }

                    // A match property that is missing on either side, or that holds an
                    // NdfCollection, logs an error and rejects only this candidate. Because the
                    // checks repeat per candidate, an old-side error can print once for each
                    // candidate.
                    if (!needle.PropertyValues.Any(pv => pv.Property.Name == prop))
                    {
                        Console.WriteLine("ERROR: Instance with ID {0} in {1} in OLD data is missing default match condition property {2}"
                            , needle.Id, needle.Class.Name, prop);
                        match = false;
                        break;
                    }

                    if (!hay.PropertyValues.Any(pv => pv.Property.Name == prop))
                    {
                        Console.WriteLine("ERROR: Instance with ID {0} in {1} in NEW data is missing default match condition property {2}"
                            , hay.Id, hay.Class.Name, prop);
                        match = false;
                        break;
                    }

                    if (needle.PropertyValues.Single(pv => pv.Property.Name == prop).Value is NdfCollection)
                    {
                        Console.WriteLine("ERROR: Instance with ID {0} in {1} in OLD data has a list for default match condition property {2}"
                            , needle.Id, needle.Class.Name, prop);
                        match = false;
                        break;
                    }

                    if (hay.PropertyValues.Single(pv => pv.Property.Name == prop).Value is NdfCollection)
                    {
                        Console.WriteLine("ERROR: Instance with ID {0} in {1} in NEW data has a list for default match condition property {2}"
                            , hay.Id, hay.Class.Name, prop);
                        match = false;
                        break;
                    }

                    // Values are compared by their ToString text, so differently typed values with
                    // identical text count as equal.
                    if (needle.PropertyValues.Single(pv => pv.Property.Name == prop).Value.ToString() !=
                        hay.PropertyValues.Single(pv => pv.Property.Name == prop).Value.ToString())
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    return hay;
                }
            }

            return null;
        }
    }
}
