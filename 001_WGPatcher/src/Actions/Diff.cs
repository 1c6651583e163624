/*
 * Compares two archive files and writes the differences to an XML patch named diff.xml in the
 * working directory. GenerateDiff walks each .ndfbin content file of the original archive and
 * pairs it with the same path in the changed archive. Within each pair it matches classes by name
 * and instances through FindMatchingObject, which uses the match properties that Config gives for
 * each file and class. Property values are compared as strings, and each changed value is written
 * with Dump.SaveNdfProperty, so the output uses the same change format as a dump. Anything present
 * only in the changed archive is never visited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using moddingSuite.BL;
using moddingSuite.BL.Ndf;
using moddingSuite.Model.Edata;
using moddingSuite.Model.Ndfbin;
using moddingSuite.Model.Ndfbin.Types.AllTypes;

namespace WGPatcher.Actions
{
    class Diff : Action
    {
        public Diff() : base(2)
        {
        }

        public override void Apply(string[] args)
        {
            // Only the first two arguments are read: the original archive, then the changed one.
            GenerateDiff(args[0], args[1]);
        }

        public override IList<string> Help()
        {
            var lines = new List<string>();
            lines.Add("diff fileOriginal.dat fileChanged.dat");
            lines.Add(" Compares two dat files and attempts to determine all changes between them");
            lines.Add(" EXPERIMENTAL - do not assume all changes will be located and does not work on lists");
            lines.Add(" A file named diff.xml will be created with this data");
            lines.Add(" If this file already exists, it will be overwritten!");

            return lines;
        }

        public void GenerateDiff(string datPathOriginal, string datPathChanged)
        {
            // Both archives are parsed in full before any comparison, because content files are
            // then read from each with GetRawData.
            var ourDatO = new EdataManager(datPathOriginal);
            ourDatO.ParseEdataFile();
            var ourDatM = new EdataManager(datPathChanged);
            ourDatM.ParseEdataFile();

            XDocument xml = new XDocument();
            xml.Add(new XElement("wargamepatch"));

            // The extension test is case-insensitive, but the path lookups below use exact,
            // case-sensitive equality.
            foreach (EdataContentFile efOld in ourDatO.Files.Where(f => f.Path.ToLower().EndsWith(".ndfbin")))
            {
                if (!ourDatM.Files.Any(f => f.Path == efOld.Path))
                {
                    Console.WriteLine("WARNING: New dat file {0} is missing content file {1}; it will be ignored", datPathChanged, efOld.Path);
                    continue;
                }

                // Single throws if the changed archive holds more than one entry with this path.
                EdataContentFile efChanged = ourDatM.Files.Single(f => f.Path == efOld.Path);

                NdfBinary oldNdf = new NdfbinReader().Read(ourDatO.GetRawData(efOld));
                NdfBinary newNdf = new NdfbinReader().Read(ourDatM.GetRawData(efChanged));

                foreach (NdfClass classOld in oldNdf.Classes)
                {
                    if (!newNdf.Classes.Any(c => c.Name == classOld.Name))
                    {
                        Console.WriteLine("WARNING: New ndf file {0} is missing class {1}; it will be ignored", efChanged.Path, classOld.Name);
                        continue;
                    }

                    XElement xmlClass = new XElement("table");
                    xmlClass.Add(new XAttribute("name", classOld.Name));

                    NdfClass classNew = newNdf.Classes.Single(c => c.Name == classOld.Name);

                    // Properties that the new class no longer declares are collected first, so
                    // every instance of the class skips them in the value comparison below.
                    List<string> propertiesToSkip = new List<string>();

                    foreach (NdfProperty propOld in classOld.Properties)
                    {
                        if (!classNew.Properties.Any(p => p.Name == propOld.Name))
                        {
                            Console.WriteLine("WARNING: New ndf file {0} class {1} is missing property {2}; it will be ignored", efChanged.Path, classOld.Name, propOld.Name);
                            propertiesToSkip.Add(propOld.Name);
                        }
                    }

                    foreach (NdfObject instOld in classOld.Instances)
                    {
                        XElement xmlInstance = new XElement("instance");
                        xmlInstance.Add(new XAttribute("id", instOld.Id));

                        // Matching is by configured match properties, not by Id, so an instance
                        // can move to a new Id and still be paired with its old version.
                        NdfObject instNew = FindMatchingObject(instOld, classNew.Instances, efOld.Path);

                        // An old instance with no counterpart in the new data is written as an
                        // empty instance element tagged with the create action. It is always kept,
                        // even though it has no child elements.
                        if (instNew == null)
                        {
                            // ADD
                            xmlInstance.Add(new XAttribute("action", "create"));
                            xmlClass.Add(xmlInstance);
                            continue;
                        }

                        foreach (NdfPropertyValue propOld in instOld.PropertyValues.Where(p => !propertiesToSkip.Contains(p.Property.Name)))
                        {
                            NdfPropertyValue propNew =
                                instNew.PropertyValues.Single(p => p.Property.Name == propOld.Property.Name);
                            // Values are compared by their string forms, so two values that format
                            // the same count as equal. When they differ, the new value is written,
                            // and a list is written as a clear followed by one append per item.
                            if (propNew.Value.ToString() != propOld.Value.ToString())
                            {
                                xmlInstance.Add(Dump.SaveNdfProperty(propNew, efOld.Path));
                            }
                        }

                        // Instances and tables with no differences are dropped, so the output
                        // holds only the changes.
                        if (xmlInstance.HasElements)
                        {
                            xmlClass.Add(xmlInstance);
                        }
                    }

                    if (xmlClass.HasElements)
                    {
                        xml.Root.Add(xmlClass);
                    }
                }

            }

            // Save replaces any existing diff.xml without warning.
            xml.Save("diff.xml");
        }

        /// <summary>
        /// Returns the first candidate whose every configured match property agrees with the
        /// needle, or null if the haystack is empty or nothing matches. If Config returns no match
        /// properties, the first candidate matches at once. Each error below is printed again for
        /// every candidate tried, and a candidate that fails any check is rejected.
        /// </summary>
        private static NdfObject FindMatchingObject(NdfObject needle, IEnumerable<NdfObject> haystack, string ndfbinPath)
        {
            foreach (NdfObject candidate in haystack)
            {
                bool match = true;
                foreach (string prop in Config.GetMatchProperties(ndfbinPath, needle.Class.Name))
                {
                    // "__order" is a pseudo-property meaning position in the class's instance
                    // list. For example, a needle at index 3 of the old list matches only the
                    // candidate at index 3 of the new list.
                    if (prop == "__order")
                    {
                        if (needle.Class.Instances.IndexOf(needle) != candidate.Class.Instances.IndexOf(candidate))
                        {
                            match = false;
                            break;
                        }
                        continue;
                    }

                    if (!needle.PropertyValues.Any(pv => pv.Property.Name == prop))
                    {
                        Console.WriteLine("ERROR: Instance with ID {0} in {1} in OLD data is missing default match condition property {2}", needle.Id, needle.Class.Name, prop);
                        match = false;
                        break;
                    }

                    if (!candidate.PropertyValues.Any(pv => pv.Property.Name == prop))
                    {
                        Console.WriteLine("ERROR: Instance with ID {0} in {1} in NEW data is missing default match condition property {2}", candidate.Id, candidate.Class.Name, prop);
                        match = false;
                        break;
                    }

                    // List values cannot serve as match keys, so an instance whose key is a list
                    // never matches anything.
                    if (needle.PropertyValues.Single(pv => pv.Property.Name == prop).Value is NdfCollection)
                    {
                        Console.WriteLine("ERROR: Instance with ID {0} in {1} in OLD data has a list for default match condition property {2}", needle.Id, needle.Class.Name, prop);
                        match = false;
                        break;
                    }

                    if (candidate.PropertyValues.Single(pv => pv.Property.Name == prop).Value is NdfCollection)
                    {
                        Console.WriteLine("ERROR: Instance with ID {0} in {1} in NEW data has a list for default match condition property {2}", candidate.Id, candidate.Class.Name, prop);
                        match = false;
                        break;
                    }

                    if (needle.PropertyValues.Single(pv => pv.Property.Name == prop).Value.ToString() !=
                        candidate.PropertyValues.Single(pv => pv.Property.Name == prop).Value.ToString())
                        match = false;

                    if (!match)
                        break;
                }

                if (match)
                    return candidate;
            }

            return null;
        }
    }
}
