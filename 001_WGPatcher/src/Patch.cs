using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.IO;

using moddingSuite.BL;
using moddingSuite.BL.Ndf;
using moddingSuite.Model.Ndfbin;
using moddingSuite.Model.Ndfbin.Types;
using moddingSuite.Model.Ndfbin.Types.AllTypes;
using moddingSuite.Model.Edata;
using moddingSuite.Util;

namespace WGPatcher
{
    public enum Operation
    {
        Set,
        Clear,
        Append,
        Delete
    }

    /// <summary>
    /// Applies XML patch files to a copy of a data archive. _name holds the label of the patch
    /// element currently being applied and is used only in console messages.
    /// </summary>
    class Patch
    {
        private string _name;

        /// <summary>
        /// Lookup for the "operation" attribute. The default string comparer is case-sensitive, so
        /// "Set" or "APPEND" count as unknown operations and the change is skipped.
        /// </summary>
        private static readonly Dictionary<string, Operation> _operations = new Dictionary<string, Operation>()
        {
            {"set", Operation.Set},
            {"append", Operation.Append},
            {"delete", Operation.Delete},
            {"clear", Operation.Clear}
        };

        public Patch()
        { }

        /// <summary>
        /// Apply the specified patches to the copy of gamedata.dat at the specified path
        /// </summary>
        /// <param name="datPath">Full system path to gamedata.dat file</param>
        /// <param name="patches">XML patch files to apply to data file (in order)</param>
        public void ProcessPatches(string datPath, IEnumerable<string> patches)
        {
            var datDir = Path.GetDirectoryName(datPath);
            if (datDir == null)
            {
                Console.WriteLine("ERROR: Invalid path or other error accessing DAT file {0}", datPath);
                return;
            }
            // The original archive is never written. Every run overwrites the previous
            // "_patched.dat" in the same folder, so earlier results are not carried over. For
            // example, "C:\g\gamedata.dat" becomes "C:\g\gamedata_patched.dat".
            var patchedPath = Path.Combine(datDir, Path.GetFileNameWithoutExtension(datPath) + "_patched.dat");

            EdataManager em;
            try
            {
                // The copy has to exist before the manager opens it, because all edits are saved
                // through this manager into the copied file.
                File.Copy(datPath, patchedPath, true);
                em = new EdataManager(patchedPath);
                em.ParseEdataFile();
            }
            catch (Exception)
            {
                Console.WriteLine("ERROR: Unable to open specified .DAT file for editing!");
                return;
            }

            // All patch files share one manager, so their edits pile up in the given order. A
            // later file sees the rows added or changed by an earlier one. A file that fails to
            // load is skipped and does not stop the rest.
            foreach (var patch in patches)
            {
                XDocument doc;
                try
                {
                    // DTDs are parsed but the null resolver means no external entity or DTD is
                    // fetched.
                    var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null };
                    using (var reader = XmlReader.Create(patch, settings))
                        doc = XDocument.Load(reader);
                }
                catch (XmlException ex)
                {
                    Console.WriteLine("ERROR: Parse error encountered in {0}: {1}", patch, ex.Message);
                    continue;
                }
                catch (Exception)
                {
                    Console.WriteLine("ERROR: Unable to open specified .XML file for patching!");
                    continue;
                }

                Console.WriteLine("Processing patch file {0}", patch);
                // Element names in this check are case-sensitive, unlike the dispatch below, which
                // lowercases them.
                if (doc.Root.Name != "wargamepatch" || !doc.Root.Elements().Any(el => el.Name == "ndfpatch" || el.Name == "ndfcreate" || el.Name == "ndfadd" || el.Name == "ndfdelete"))
                {
                    Console.WriteLine("ERROR: XML file is in incorrect format or contains no patches!");
                    continue;
                }

                // The counter counts every child element, including unrecognised ones. An unnamed
                // patch is therefore labelled with its 1-based position among all children of the
                // root.
                var unnamedCounter = 0;
                foreach (var e in doc.Root.Elements())
                {
                    unnamedCounter++;
                    if (e.Attribute("name") != null)
                        _name = e.Attribute("name").Value;
                    else
                        _name = unnamedCounter.ToString();

                    // Each patch element has its own try, so a malformed element such as one
                    // missing "ndf" or "table" is reported and the next element still runs.
                    try
                    {
                        if (e.Name.ToString().ToLower() == "ndfpatch")
                        {
                            ApplyPatch(em, e);
                        }
                        else if(e.Name.ToString().ToLower() == "ndfcreate" || e.Name.ToString().ToLower() == "ndfadd")
                        {
                            CreateInstance(em, e);
                        }
                        else if(e.Name.ToString().ToLower() == "ndfdelete")
                        {
                            DeleteInstances(em, e);
                        }
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("An error was encountered applying patch {0} (invalid format?)", _name);
                    }
                }
            }
        }

        /// <summary>
        /// Retrieve the NDF data for the specified table in the specified NDF
        /// </summary>
        /// <param name="em">Edata manager for the DAT file</param>
        /// <param name="ndfName">Path to the NDF file</param>
        /// <param name="tableName">Internal name of the table to select</param>
        /// <param name="ef">Returned EDATA file object for the NDF</param>
        /// <param name="b">Returned parsed binary reader for the NDF</param>
        /// <param name="c">Returned NDF class for the selected table</param>
        void OpenClassForEditing(EdataManager em, string ndfName, string tableName, out EdataContentFile ef, out NdfBinary b, out NdfClass c)
        {
            // Paths are compared exactly, so the "ndf" attribute must match the archive entry path
            // character for character. On success b is set even if the table is then not found,
            // and callers test only c.
            ef = em.Files.FirstOrDefault(f => f.Path == ndfName);
            if (ef == null)
            {
                Console.WriteLine("WARNING: NDF file {0} not found!", ndfName);
                b = null;
                c = null;
                return;
            }

            // Each call parses the NDF again from the archive, so every patch element sees the
            // result saved by the previous one.
            b = new NdfbinReader().Read(em.GetRawData(ef));
            c = b.Classes.FirstOrDefault(cl => cl.Name == tableName);
            if (c == null)
            {
                Console.WriteLine("WARNING: Table {0} not found in NDF {1}!", tableName, ndfName);
            }
        }

        /// <summary>
        /// Create an instance of the specified table in the specified NDF by copying the first instance.
        /// </summary>
        /// <param name="em">Edata manager for the DAT file</param>
        /// <param name="patch">The create patch in XML</param>
        void CreateInstance(EdataManager em, XElement patch)
        {
            var ndfName = patch.Attribute("ndf").Value;
            var tableName = patch.Attribute("table").Value;

            EdataContentFile ef;
            NdfBinary b;
            NdfClass c;
            OpenClassForEditing(em, ndfName, tableName, out ef, out b, out c);

            if (c == null)
                return;

            // The count is fixed at 1 because exactly one instance is created per element.
            Console.WriteLine("INFO: patch {0} affects {1} entries in {2}", _name, 1, tableName);
            b.CreateInstanceOf(c, false);
            b.Save(em, ef);
        }

        /// <summary>
        /// Delete all table instances that match the instances specified in the provided Delete patch.
        /// </summary>
        /// <param name="em">Edata manager for the DAT file</param>
        /// <param name="patch">The delete patch in XML</param>
        void DeleteInstances(EdataManager em, XElement patch)
        {
            var ndfName = patch.Attribute("ndf").Value;
            var tableName = patch.Attribute("table").Value;

            EdataContentFile ef;
            NdfBinary b;
            NdfClass c;
            OpenClassForEditing(em, ndfName, tableName, out ef, out b, out c);

            if (c == null)
                return;

            // Without matchconditions every instance of the table is deleted.
            IEnumerable<NdfObject> objsToDelete = c.Instances;
            if (patch.Element("matchconditions") != null)
                objsToDelete = ApplyMatchFilters(objsToDelete, patch.Element("matchconditions").Elements("matchcondition"), tableName);

            // The filter is lazy. Count() runs it once here and the loop below runs it again.
            Console.WriteLine("INFO: patch {0} affects {1} entries in {2}", _name, objsToDelete.Count(), tableName);
            foreach (var o in objsToDelete)
            {
                b.DeleteInstance(o);
            }
            b.Save(em, ef);
        }

        /// <summary>
        /// Update or edit all properties on all table instances that match the instances specified in the provided patch.
        /// </summary>
        /// <param name="em">Edata manager for the DAT file</param>
        /// <param name="patch">The update or edit patch in XML</param>
        void ApplyPatch(EdataManager em, XElement patch)
        {
            var ndfName = patch.Attribute("ndf").Value;
            var tableName = patch.Attribute("table").Value;

            EdataContentFile ef;
            NdfBinary b;
            NdfClass c;
            OpenClassForEditing(em, ndfName, tableName, out ef, out b, out c);

            if (c == null)
                return;

            // Without matchconditions every change applies to every instance of the table.
            IEnumerable<NdfObject> objsToEdit = c.Instances;
            if (patch.Element("matchconditions") != null)
                objsToEdit = ApplyMatchFilters(objsToEdit, patch.Element("matchconditions").Elements("matchcondition"), tableName).ToList();

            Console.WriteLine("INFO: patch {0} affects {1} entries in {2}", _name, objsToEdit.Count(), tableName);

            if (patch.Element("changes") == null || !patch.Element("changes").Elements("change").Any())
            {
                Console.WriteLine("WARNING: patch {0} has no changes to perform", _name);
                return;
            }

            // Changes run in document order, and each one is applied to every matched object
            // before the next change starts. The file is saved once at the end, after all changes.
            foreach (var change in patch.Element("changes").Elements("change"))
            {
                if (change.Attribute("property") == null)
                {
                    Console.WriteLine("WARNING: Incomplete change found in patch {0}", _name);
                    continue;
                }

                Operation changeType;
                // A missing operation means Set.
                if (change.Attribute("operation") == null)
                    changeType = Operation.Set;
                else if (_operations.ContainsKey(change.Attribute("operation").Value))
                    changeType = _operations[change.Attribute("operation").Value];
                else
                {
                    Console.WriteLine("WARNING: Unknown operation {0} found in patch {1}, skipping", change.Attribute("operation").Value, _name);
                    continue;
                }

                foreach (var o in objsToEdit)
                {
                    // The try is per object, so one failing object only logs an error and the
                    // remaining objects still get the change. The continue statements inside skip
                    // only the current object.
                    try
                    {
                        // Select the nodeset that we are trying to change
                        var propVal = o.PropertyValues.Single(pv => pv.Property.Name == change.Attribute("property").Value);

                        // An explicit "type" attribute overrides the property's current type. It
                        // must be an NdfType member name, and Enum.Parse compares names
                        // case-sensitively.
                        NdfType newType = propVal.Type;
                        if (change.Attribute("type") != null)
                            newType = (NdfType)Enum.Parse(typeof(NdfType), change.Attribute("type").Value);

                        NdfValueWrapper newValue = null;
                        // Delete and Clear take no value, so newValue stays null for them.
                        if (changeType != Operation.Delete && changeType != Operation.Clear)
                        {
                            // Convert the value to an NDF-compliant value
                            newValue = CreateNdfValue(b, change, newType, propVal.Property.Name);
                            if (newValue == null)
                            {
                                Console.WriteLine("ERROR: No or invalid value provided for property {0} in patch {1}", propVal.Property.Name, _name);
                                continue;
                            }
                        }

                        // Initialize the NDF collection if this is the first assignment
                        if (propVal.Type == NdfType.Unset && changeType == Operation.Append)
                            propVal.Value = new NdfCollection();

                        // For a list, "key" is the 0-based index. If the first entry is a map, it
                        // is instead compared with each map key's ToString(). An empty list makes
                        // First() throw, and that object is then reported as failed.
                        if (propVal.Type == NdfType.List)
                        {
                            // Determine if this is a numeric or non-numeric key
                            if (change.Attribute("key") == null && changeType != Operation.Append && changeType != Operation.Clear)
                            {
                                Console.WriteLine("WARNING: List property {0} for patch {1} has no key specified, skipping", propVal.Property.Name, _name);
                                continue;
                            }
                            string key = null;
                            if (change.Attribute("key") != null)
                                key = change.Attribute("key").Value;

                            // Set on a map list needs exactly one entry whose key matches. None or
                            // several make Single() throw.
                            if (changeType == Operation.Set)
                            {
                                if (((NdfCollection)propVal.Value).First().Value.Type == NdfType.Map)
                                {
                                    // Update the value of the existing key in the value map
                                    var map = (NdfMap)((NdfCollection)propVal.Value).Single(le => ((NdfMap)le.Value).Key.ToString() == key).Value;
                                    ((MapValueHolder)map.Value).Value = newValue;
                                }
                                else
                                    // Replace the value in the list
                                    ((NdfCollection)propVal.Value).ElementAt(int.Parse(key)).Value = newValue;
                            }
                            else if (changeType == Operation.Clear)
                            {
                                ((NdfCollection)propVal.Value).Clear();
                            }
                            else if (changeType == Operation.Append)
                            {
                                ((NdfCollection)propVal.Value).Add(new CollectionItemValueHolder(newValue, b));
                            }
                            else if (changeType == Operation.Delete)
                            {
                                if (((NdfCollection)propVal.Value).First().Value.Type == NdfType.Map)
                                {
                                    // Delete the list entry with the specified key
                                    var map = (NdfMap)((NdfCollection)propVal.Value).Single(le => ((NdfMap)le.Value).Key.ToString() == key).Value;
                                    ((NdfCollection)propVal.Value).Remove(map);
                                }
                                else
                                    // Delete the list entry at the specified index
                                    ((NdfCollection)propVal.Value).Remove(((NdfCollection)propVal.Value).ElementAt(int.Parse(key)).Value);
                            }
                        }
                        else
                        {
                            // No keys required for a simple assignment
                            if (changeType == Operation.Set)
                                propVal.Value = newValue;

                            // We don't currently support other operations on non-collection variables
                        }
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("ERROR: Unable to save property {0} in patch {1}!", change.Attribute("property").Value, _name);
                    }
                }
            }
            b.Save(em, ef);
        }

        /// <summary>
        /// Convert an object into a type supported by the NDF format
        /// </summary>
        /// <param name="b">The parser object (necessary for variables which require string references)</param>
        /// <param name="change">XML element containing the new variable value</param>
        /// <param name="propType">The data type to be assigned</param>
        /// <param name="propName">The name of the property being modified (for exception tracking)</param>
        NdfValueWrapper CreateNdfValue(NdfBinary b, XElement change, NdfType propType, string propName)
        {
            // change.Value is the concatenated text of the element and all its descendants, parsed
            // with the current culture's number and boolean rules. Parse failures throw and are
            // reported by the caller for that object.
            if (propType == NdfType.Boolean)
                return new NdfBoolean(bool.Parse(change.Value));
            if (propType == NdfType.Float32)
                return new NdfSingle(float.Parse(change.Value));
            if (propType == NdfType.Float64)
                return new NdfDouble(double.Parse(change.Value));
            if (propType == NdfType.Guid)
                return new NdfGuid(Guid.Parse(change.Value));
            if (propType == NdfType.Int16)
                return new NdfInt16(short.Parse(change.Value));
            if (propType == NdfType.Int32)
                return new NdfInt32(int.Parse(change.Value));
            if (propType == NdfType.Int8)
                return new NdfInt8(byte.Parse(change.Value));
            if (propType == NdfType.UInt16)
                return new NdfUInt16(ushort.Parse(change.Value));
            if (propType == NdfType.UInt32)
                return new NdfUInt32(uint.Parse(change.Value));
            if (propType == NdfType.Unicode)
                return new NdfWideString(change.Value);
            // The text is converted to bytes by Utils.StringToByteArrayFastest before it is
            // wrapped as a localisation hash.
            if (propType == NdfType.Localisation)
                return new NdfLocalisationHash(Utils.StringToByteArrayFastest(change.Value));
            if (propType == NdfType.Unset)
                return new NdfNull();
            // The reference is searched only within the same NDF as the property being changed. A
            // missing "reference" element or its "table" attribute throws.
            if (propType == NdfType.ObjectReference)
            {
                // Search for a reference with match conditions on the referenced table
                var reference = FindReference(b, change.Element("reference").Attribute("table").Value, change.Element("reference").Element("matchconditions").Elements("matchcondition"), propName);
                if (reference != null)
                    return new NdfObjectReference(reference.Class, reference.Id, false);
                return null;
            }
            // Each side of the map is built by a recursive call on its own "key" or "value"
            // element. Each side must carry a "type" attribute.
            if (propType == NdfType.Map)
            {
                // Convert each side of the map separately (pass the 'key' and 'value' elements of 'change')
                return new NdfMap(new MapValueHolder(CreateNdfValue(b, change.Element("map").Element("key"), (NdfType)Enum.Parse(typeof(NdfType), change.Element("map").Element("key").Attribute("type").Value), propName), b),
                    new MapValueHolder(CreateNdfValue(b, change.Element("map").Element("value"), (NdfType)Enum.Parse(typeof(NdfType), change.Element("map").Element("value").Attribute("type").Value), propName), b), b);
            }
            // Strings and trans entries are not added here. The text must match exactly one
            // existing table entry, otherwise Single() throws.
            if (propType == NdfType.String)
            {
                return new NdfString(b.Strings.Single(s => s.Value == change.Value));
            }
            if (propType == NdfType.TransTableReference)
            {
                return new NdfTrans(b.Trans.Single(s => s.Value == change.Value));
            }

            Console.WriteLine("WARNING: Unsupported property type {0} found in patch {1}", propType.ToString(), _name);
            return null;
        }

        /// <summary>
        /// Filter the provided objects using the provided match conditions
        /// </summary>
        /// <param name="objsToEdit">The set of NDF objects to filter</param>
        /// <param name="matchConditions">XML conditions filtering objects</param>
        /// <param name="tableName">Name of the table (required for exception tracking)</param>
        IEnumerable<NdfObject> ApplyMatchFilters(IEnumerable<NdfObject> objsToEdit, IEnumerable<XElement> matchConditions, string tableName)
        {
            // Conditions narrow the set one after another, as a logical AND in document order, so
            // "__order" picks its position from the rows left by the earlier conditions.
            foreach (var mc in matchConditions)
            {
                // A condition with no property or empty text is ignored rather than matching
                // nothing.
                if (mc.Attribute("property") == null || String.IsNullOrEmpty(mc.Value))
                {
                    Console.WriteLine("WARNING: Incomplete match condition found in patch {0}", _name);
                    continue;
                }
                var propName = mc.Attribute("property").Value;
                var propValue = mc.Value;

                if (propName == "__order")
                {
                    // Special case: narrow objstoEdit to the first, last or specified (0-indexed) instance
                    var objs = new List<NdfObject>();
                    // Accepts "first", "last" or a 0-based index. For example, "2" keeps the third
                    // remaining object. An empty set or an index out of range throws, which fails
                    // the whole patch element.
                    if (propValue == "last")
                        objs.Add(objsToEdit.Last());
                    else if (propValue == "first")
                        objs.Add(objsToEdit.First());
                    else
                        objs.Add(objsToEdit.ElementAt(int.Parse(propValue)));
                    // The result is materialised, so later conditions filter a fixed list of at
                    // most one object.
                    objsToEdit = objs;
                }
                else
                {
                    // Confirm that the object has this property (skip if not)
                    if (!objsToEdit.Any(o => o.PropertyValues.Any(p => p.Property.Name == propName)))
                    {
                        Console.WriteLine("WARNING: Unable to locate match property {0} in {1}", propName, tableName);
                        continue;
                    }
                    // Compare value stored in property to known value as string
                    objsToEdit = objsToEdit.Where(o => o.PropertyValues.Single(pv => pv.Property.Name == propName).Value.ToString() == propValue);
                }
            }

            return objsToEdit;
        }

        /// <summary>
        /// Retrieve an object reference which matches the provided match conditions
        /// </summary>
        /// <param name="b">NDF reader object representing the target file/table</param>
        /// <param name="tableName">The table of the file to look for the reference in</param>
        /// <param name="matchConditions">Conditions required to satisfy the reference</param>
        /// <param name="propName">The name of the property that is being modified (solely for exception tracking)</param>
        NdfObject FindReference(NdfBinary b, string tableName, IEnumerable<XElement> matchConditions, string propName)
        {
            if (!b.Classes.Any(c => c.Name == tableName))
            {
                Console.WriteLine("WARNING: No table with name {0} was found for reference {2} in patch {1}", tableName, _name, propName);
                return null;
            }

            // Only one table with this name may exist, since Single() throws on duplicates.
            IEnumerable<NdfObject> results = b.Classes.Single(c => c.Name == tableName).Instances;
            results = ApplyMatchFilters(results, matchConditions, tableName);

            if (!results.Any())
            {
                Console.WriteLine("WARNING: No match was found for reference {0} in patch {1}", propName, _name);
                return null;
            }
            // Several matches are allowed. The first in table order is used.
            if (results.Count() > 1)
            {
                Console.WriteLine("WARNING: Multiple matches were found for reference {0} in patch {1}, the first will be used", propName, _name);
            }

            return results.First();
        }
    }
}
