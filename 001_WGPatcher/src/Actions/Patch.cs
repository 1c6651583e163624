/*
 * Applies XML patch files to a copy of a .DAT archive. Apply splits the arguments into the archive
 * path and the patch files. ProcessPatches copies the archive to a "_patched.dat" sibling, parses
 * that copy once and hands each child of each patch file's root to ApplyPatch, CreateInstance or
 * DeleteInstances. Each of those reads the named NDF binary from the shared EdataManager, narrows
 * the table's instances through ApplyMatchFilters, edits them and saves. State shared across calls
 * is _name (the current patch label), the Context stack used for nested list edits, and
 * CreatedInstances, which links an ndfcreate element to later "__createdby" match conditions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using moddingSuite.BL.Ndf;
using moddingSuite.BL;
using moddingSuite.Model.Edata;
using moddingSuite.Model.Ndfbin.Types;
using moddingSuite.Model.Ndfbin.Types.AllTypes;
using moddingSuite.Model.Ndfbin;
using moddingSuite.Util;
namespace WGPatcher.Actions
{
    public class Patch : Action
    {
        /// <summary>
        /// Lookup table from operation name to handler. Keys must stay lowercase because ApplyPatch
        /// lowercases the "operation" attribute before looking it up. The table is static, so every
        /// Patch object uses the same handler objects.
        /// </summary>
        private static readonly Dictionary<string, PatchOperation> _operations
                                   = new Dictionary<string, PatchOperation>
                                   {
                                           { "add", new PatchOperations.Add() },
                                           { "append", new PatchOperations.Add() }, //alias of add
                                           { "clear", new PatchOperations.Clear() },
                                           { "delete", new PatchOperations.Delete() },
                                           { "null", new PatchOperations.Null() },
                                           { "select", new PatchOperations.Select() },
                                           { "set", new PatchOperations.Set() },
                                           { "unselect", new PatchOperations.UnSelect() }
                                   };

        /// <summary>
        /// Nested edit target. ApplyPatch only clears this stack and peeks at it. Each
        /// PatchOperation is given this Patch object, so anything pushed here comes from an
        /// operation. While it is non-empty, changes go to the collection on top of it and not to a
        /// top-level property.
        /// </summary>
        internal Stack<IValueHolder> Context { get; } = new Stack<IValueHolder>();
        /// <summary>
        /// Instances made by CreateInstance, keyed by upper-cased patch name. Nothing clears this
        /// map, so a name created in one patch file can still be matched in a later file during the
        /// same run. A second ndfcreate with the same name replaces the earlier entry.
        /// </summary>
        internal Dictionary<string, NdfObject> CreatedInstances { get; } = new Dictionary<string, NdfObject>();

        /// <summary>
        /// Label of the patch element being processed. It is used in every message and as the
        /// CreatedInstances key. It is the element's "name" attribute, or its 1-based position
        /// among the root's children.
        /// </summary>
        private string _name;

        public Patch() : base(2)
        {
        }

        public override void Apply(string[] args)
        {
            // Example: ["Game.dat", "a.xml", "b.xml"] gives path "game.dat" and patches ["a.xml",
            // "b.xml"]. With only one argument the patch list is empty, yet the archive is still
            // copied and parsed.
            string path = args[0].ToLower();
            string[] patches = new string[args.Length - 1];
            Array.Copy(args, 1, patches, 0, args.Length - 1);
            ProcessPatches(path, patches);
        }

        /// <summary>
        /// The help text describes set, append, clear, delete, null and select. The operation table
        /// also accepts "add" and "unselect".
        /// </summary>
        public override IList<string> Help()
        {
            List<string> output = new List<string>();
            output.Add("apply file.dat patch.xml [patch2.xml patch3.xml ...]");
            output.Add(" Process one or more patch files and applies them to the specified .DAT file");
            output.Add(" If multiple patch files are specified, they will be processed in that order");
            output.Add(" A new .DAT will be created adjacent to the original with \"_patched\" appended");
            output.Add(" If this file already exists, it will be overwritten!");
            output.Add(" The following patch operations are supported:");
            output.Add(" set");
            output.Add("  Sets a property to a value. Valid on properties and on lists with a key");
            output.Add(" append");
            output.Add("  Adds an element to a list. Valid on lists with a key");
            output.Add(" clear");
            output.Add("  Removes all elements from a list. Valid on lists without a key");
            output.Add(" delete");
            output.Add("  Removes a value from a list. Valid on lists with a key");
            output.Add(" null");
            output.Add("  Sets a property to null. Valid on properties and on lists with a key");
            output.Add(" select");
            output.Add("  Moves context inside a list or maplist (to allow nested list operations");
            output.Add("  Use with no arguments to move \"up\" one level of context");
            output.Add("  Valid on lists, maplists, or lists of maps");
            return output;
        }

        private void ProcessPatches(string datPath, IEnumerable<string> patches)
        {
            // GetDirectoryName returns null for a root path, which ends the run here. For a bare
            // file name it returns an empty string, so the patched copy is written relative to the
            // working directory.
            string dir = Path.GetDirectoryName(datPath);
            if (dir == null)
            {
                Console.WriteLine("ERROR: Invalid path or other error accessing DAT file {0}", datPath);
                return;
            }

            // The output always gets a ".dat" extension. Example: "c:\games\data.dat" becomes
            // "c:\games\data_patched.dat".
            string newDatPath = Path.Combine(dir,
                                             Path.GetFileNameWithoutExtension(datPath) + "_patched.dat");
            EdataManager em;
            try
            {
                // Overwriting is enabled, so an earlier patched copy is replaced. All edits go to
                // the copy and the source archive is only read. A failure while copying and a
                // failure while parsing produce the same message.
                File.Copy(datPath, newDatPath, true);
                em = new EdataManager(newDatPath);
                em.ParseEdataFile();
            }
            catch (Exception)
            {
                Console.WriteLine("ERROR: Unable to open specified .DAT file for editing!");
                return;
            }

            // Every patch file edits the same EdataManager in the given order, so a later file
            // sees what earlier files saved.
            foreach (string patch in patches)
            {
                XDocument doc;

                try
                {
                    // An XmlException is reported with its parser message. Any other failure, such
                    // as a missing file, gets a generic message. Either way the run moves on to
                    // the next file.
                    doc = XDocument.Load(patch);
                }
                catch (XmlException e)
                {
                    Console.WriteLine("ERROR: Parse error encountered in {0}: {1}", patch, e.Message);
                    continue;
                }
                catch (Exception)
                {
                    Console.WriteLine("ERROR: Unable to open specified .XML file for patching!");
                    continue;
                }
                Console.WriteLine("Processing patch file {0}", patch);

                // The file is rejected only when the root is not "wargamepatch" or has no ndfpatch,
                // ndfcreate, ndfadd or ndfdelete child.
                if ((doc.Root.Name != "wargamepatch")
                    || !doc.Root.Elements().Any(el => (el.Name == "ndfpatch") || (el.Name == "ndfcreate") || (el.Name == "ndfadd") || (el.Name == "ndfdelete")))
                {
                    Console.WriteLine("ERROR: XML file is in incorrect format or contains no patches!");
                    continue;
                }

                // The counter advances for every root child, including elements with names no
                // branch handles. Default names therefore follow position in the file, not the
                // count of real patches.
                int patchCount = 0;
                foreach (XElement patchElement in doc.Root.Elements())
                {
                    // Clearing here stops a select left open by the previous element from
                    // redirecting this element's changes.
                    Context.Clear();
                    patchCount++;
                    if (patchElement.Attribute("name") != null)
                    {
                        _name = patchElement.Attribute("name").Value;
                    }
                    else
                    {
                        _name = patchCount.ToString();
                    }

                    // Errors are caught per element. A missing "ndf" or "table" attribute or a bad
                    // condition ends only this element, and what earlier elements saved stays in
                    // place.
                    try
                    {
                        // Element names are lowercased before they are compared here. The
                        // acceptance check above compares exact names.
                        if (patchElement.Name.ToString().ToLower() == "ndfpatch")
                        {
                            ApplyPatch(em, patchElement);
                        }
                        else if ((patchElement.Name.ToString().ToLower() == "ndfcreate")
                                 || (patchElement.Name.ToString().ToLower() == "ndfadd"))
                        {
                            CreateInstance(em, patchElement);
                        }
                        else if (patchElement.Name.ToString().ToLower() == "ndfdelete")
                        {
                            DeleteInstances(em, patchElement);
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
        /// Looks up the content file by exact path, then the class by exact name. Callers test only
        /// c: ef and b are non-null whenever c is, while c is null both when the file is missing
        /// and when the table is missing.
        /// </summary>
        private void OpenClassForEditing(EdataManager em, string ndfName, string tableName,
                                         out EdataContentFile ef, out NdfBinary b, out NdfClass c)
        {
            ef = em.Files.FirstOrDefault(f => f.Path == ndfName);
            if (ef == null)
            {
                Console.WriteLine("WARNING: NDF file {0} not found!", ndfName);
                b = null;
                c = null;
                return;
            }
            // The raw bytes are parsed again on every call, so each patch element works on its own
            // NdfBinary. Objects taken from an earlier read are different instances from the ones
            // in this read.
            b = new NdfbinReader().Read(em.GetRawData(ef));

            c = b.Classes.FirstOrDefault(cl => cl.Name == tableName);
            if (c == null)
            {
                Console.WriteLine("WARNING: Table {0} not found in NDF {1}!", tableName, ndfName);
            }
        }

        /// <summary>
        /// Adds exactly one instance to the table, which is why the message hard-codes a count of
        /// 1. The instance is saved at once so that later elements reading the same file can find
        /// it.
        /// </summary>
        private void CreateInstance(EdataManager em, XElement patch)
        {
            string ndfFile = patch.Attribute("ndf").Value;
            string tableName = patch.Attribute("table").Value;

            EdataContentFile ef;
            NdfBinary b;
            NdfClass c;
            OpenClassForEditing(em, ndfFile, tableName, out ef, out b, out c);
            if (c == null) return;

            Console.WriteLine("INFO: patch \"{0}\" affects {1} entries in {2}",
                              _name, 1, tableName);

            NdfObject instance = b.CreateInstanceOf(c, false);
            if (_name != null)
            {
                // ProcessPatches always sets _name before calling, so the instance is recorded.
                // The upper-case key makes "__createdby" lookups case-insensitive.
                CreatedInstances[_name.ToUpper()] = instance;
            }

            b.Save(em, ef);
        }

        /// <summary>
        /// Removes every instance that passes the match conditions. Without a matchconditions
        /// element, every instance of the table is targeted.
        /// </summary>
        private void DeleteInstances(EdataManager em, XElement patch)
        {
            string ndfFile = patch.Attribute("ndf").Value;
            string tableName = patch.Attribute("table").Value;

            EdataContentFile ef;
            NdfBinary b;
            NdfClass c;
            OpenClassForEditing(em, ndfFile, tableName, out ef, out b, out c);
            if (c == null) return;

            IEnumerable<NdfObject> instancesToEdit = c.Instances;
            if (patch.Element("matchconditions") != null)
            {
                instancesToEdit = ApplyMatchFilters(b, instancesToEdit,
                                                    patch.Element("matchconditions").Elements("matchcondition"),
                                                    tableName);
            }

            // Count() enumerates the filter chain, so property conditions, which are deferred, are
            // evaluated at this point.
            Console.WriteLine("INFO: patch \"{0}\" affects {1} entries in {2}",
                              _name, instancesToEdit.Count(), tableName);

            foreach (NdfObject obj in instancesToEdit)
            {
                b.DeleteInstance(obj);
            }

            b.Save(em, ef);
        }

        /// <summary>
        /// Edits existing instances. After filtering, every change element runs against every
        /// selected instance in document order. A change applies to a top-level property while
        /// Context is empty, and to the collection on top of Context otherwise. The binary is saved
        /// once, after all instances are done.
        /// </summary>
        private void ApplyPatch(EdataManager em, XElement patch)
        {
            string ndfFile = patch.Attribute("ndf").Value;
            string tableName = patch.Attribute("table").Value;

            EdataContentFile ef;
            NdfBinary b;
            NdfClass c;
            OpenClassForEditing(em, ndfFile, tableName, out ef, out b, out c);
            if (c == null) return;

            IEnumerable<NdfObject> instancesToEdit = c.Instances;
            if (patch.Element("matchconditions") != null)
            {
                instancesToEdit = ApplyMatchFilters(b, instancesToEdit,
                                                    patch.Element("matchconditions").Elements("matchcondition"),
                                                    tableName);
            }

            // A patch without changes stops before the affected-count message, so nothing is
            // reported or saved for it.
            if (patch.Element("changes") == null
                || !patch.Element("changes").Elements("change").Any())
            {
                Console.WriteLine("WARNING: patch {0} has no changes to perform", _name);
                return;
            }

            Console.WriteLine("INFO: patch \"{0}\" affects {1} entries in {2}",
                              _name, instancesToEdit.Count(), tableName);

            if (!instancesToEdit.Any())
            {
                Console.WriteLine("INFO: Skipping patch {0} as nothing is affected by it", _name);
                return;
            }

            // The Context stack persists across changes and is cleared for each instance. A select
            // with no matching unselect stays active until the instance's last change.
            foreach (NdfObject ndfObject in instancesToEdit)
            {
                Context.Clear();
                foreach (XElement change in patch.Element("changes").Elements("change"))
                {
                    // A missing operation defaults to "set". An unknown one skips only this
                    // change; the remaining changes still run.
                    string operation = change.Attribute("operation")?.Value?.ToLower();
                    string propertyName = change.Attribute("property")?.Value;
                    string itemType = change.Attribute("type")?.Value;
                    string itemKey = change.Attribute("key")?.Value;
                    NdfType propType = NdfType.Null;

                    if (string.IsNullOrWhiteSpace(operation))
                    {
                        Console.WriteLine("INFO: Non-specified operation found in patch {0}, assuming \"set\"",
                                          _name);
                        operation = "set";
                    }
                    else if (!_operations.ContainsKey(operation))
                    {
                        Console.WriteLine(
                                "WARNING: Unknown operation {0} found in patch {1}, skipping",
                                operation, _name);
                        continue;
                    }

                    PatchOperation op = _operations[operation];
                    try
                    {
                        if (Context.Count == 0)
                        {
                            // At top level every change needs a property name. The check below
                            // then confirms that the class declares that property, so the Single
                            // lookup that follows finds it.
                            if (string.IsNullOrWhiteSpace(propertyName))
                            {
                                Console.WriteLine(
                                        "WARNING: Property name not specified for patch {0}, skipping",
                                        _name);
                                continue;
                            }

                            if (!c.Properties.Any(p => p.Name == propertyName))
                            {
                                Console.WriteLine(
                                        "WARNING: Patch {0} references property {1} which was not found on table {2}, skipping",
                                        _name, propertyName, tableName);
                                continue;
                            }

                            NdfPropertyValue valueToEdit =
                                    ndfObject.PropertyValues.Single(pv => pv.Property.Name == propertyName);
                            // The "type" attribute is parsed case-insensitively and may also be a
                            // numeric enum value. If it is missing or invalid, the type is
                            // inferred from existing data by FindType.
                            if ((itemType == null) || !Enum.TryParse(itemType, true, out propType))
                            {
                                propType = FindType(valueToEdit, itemKey);
                            }

                            // Unknown comes back when inference finds only null values, for
                            // example a property that is null on every instance of the table.
                            if (propType == NdfType.Unknown)
                            {
                                Console.WriteLine(
                                        "ERROR: Unable to determine type for property {0} in patch {1} and specified type {2} is invalid!",
                                        propertyName, _name, itemType);
                                continue;
                            }

                            NdfValueWrapper ndfValue = null;
                            // For an operation whose RequiresValue is false, ndfValue stays null
                            // and no element text is read.
                            if (op.RequiresValue)
                            {
                                // The property name is passed only so that reference lookups can
                                // name it in warnings.
                                ndfValue = CreateNdfValue(b, change, propType, valueToEdit.Property.Name);
                                if (ndfValue == null)
                                {
                                    Console.WriteLine(
                                            "ERROR: Missing or invalid value provided for property {0} in patch {1}",
                                            valueToEdit.Property.Name, _name);
                                    continue;
                                }
                            }

                            // A key is required only when the property is a collection or map
                            // list. A scalar property reaches the scalar overload even if the
                            // operation asks for a key.
                            if (op.RequiresKey
                                && (string.IsNullOrWhiteSpace(itemKey))
                                && ((valueToEdit.Type == NdfType.Collection) || (valueToEdit.Type == NdfType.AnyMapList)))
                            {
                                Console.WriteLine(
                                        "WARNING: List property {0} for patch {1} has no key specified, skipping",
                                        propertyName, _name);
                                continue;
                            }

                            // Dispatch depends on the shape of the data. A list without a key uses
                            // the whole-collection overload, a list with a key uses the keyed
                            // overload, and anything else uses the scalar overload. Map lists are
                            // cast to NdfCollection as well.
                            if ((valueToEdit.Type == NdfType.Collection) || (valueToEdit.Type == NdfType.AnyMapList))
                            {
                                if (string.IsNullOrWhiteSpace(itemKey))
                                {
                                    op.Apply(this, valueToEdit,
                                             (NdfCollection) valueToEdit.Value,
                                             ndfValue, b);
                                }
                                else
                                {
                                    op.Apply(this, valueToEdit,
                                             (NdfCollection) valueToEdit.Value,
                                             ndfValue, b, itemKey);
                                }
                            }
                            else
                            {
                                op.Apply(this, valueToEdit, ndfValue, b);
                            }
                        }
                        else
                        {
                            // In a nested context there is no property to inspect, so a valid
                            // "type" attribute is required. Select and UnSelect are exempt; for
                            // them propType stays Null unless a type is given.
                            if (!(op is PatchOperations.Select)
                                && !(op is PatchOperations.UnSelect)
                                && ((itemType == null)
                                    || !Enum.TryParse(itemType, true, out propType)))
                            {
                                Console.WriteLine(
                                        "ERROR: Unable to determine type while in nested context in patch {0} and specified type {1} is invalid!",
                                        _name, itemType);
                                continue;
                            }

                            NdfValueWrapper ndfValue = null;
                            if (op.RequiresValue)
                            {
                                // An empty property name is passed because no property applies in
                                // a nested context; it appears only in reference warnings.
                                ndfValue = CreateNdfValue(b, change, propType, "");
                                if (ndfValue == null)
                                {
                                    Console.WriteLine(
                                            "ERROR: Missing or invalid value provided while in nested context in patch {0}",
                                            _name);
                                    continue;
                                }
                            }

                            // In a nested context, any operation whose RequiresKey is true needs a
                            // key, whatever the type of the top item.
                            if (op.RequiresKey
                                && (string.IsNullOrWhiteSpace(itemKey)))
                            {
                                Console.WriteLine(
                                        "WARNING: List property in nested context for patch {0} has no key specified, skipping",
                                        _name);
                                continue;
                            }

                            if (string.IsNullOrWhiteSpace(itemKey))
                            {
                                // The top of Context is cast to NdfCollection. If it holds
                                // something else, the cast throws and the catch below reports the
                                // change as failed.
                                op.Apply(this,
                                         Context.Peek(), (NdfCollection) Context.Peek().Value,
                                         ndfValue, b);
                            }
                            else
                            {
                                op.Apply(this,
                                         Context.Peek(), (NdfCollection) Context.Peek().Value,
                                         ndfValue, b, itemKey);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A failed change does not stop the others. In a nested context the
                        // "property" attribute is often absent, so the name in the message may be
                        // blank.
                        Console.WriteLine(
                                "ERROR: Unable to save property {0} in patch {1}!",
                                change.Attribute("property")?.Value, _name);
                    }
                }
            }

            // If an exception escapes before this point, for example from a match condition, none
            // of this element's edits are saved.
            b.Save(em, ef);
        }

        /// <summary>
        /// Turns the change element's text into a wrapper of the requested type. Parse failures
        /// throw and reach the caller's catch, not the null check. Float and double text is parsed
        /// with the current culture's number format. Null is returned only for an unresolved
        /// reference or an unsupported type.
        /// </summary>
        private NdfValueWrapper CreateNdfValue(NdfBinary b, XElement change, NdfType propType, string propName)
        {
            if (propType == NdfType.Boolean) return new NdfBoolean(bool.Parse(change.Value));
            if (propType == NdfType.Single) return new NdfSingle(float.Parse(change.Value));
            if (propType == NdfType.Double) return new NdfDouble(double.Parse(change.Value));
            if (propType == NdfType.Guid) return new NdfGuid(Guid.Parse(change.Value));
            if (propType == NdfType.Int16) return new NdfInt16(short.Parse(change.Value));
            if (propType == NdfType.Int32) return new NdfInt32(int.Parse(change.Value));
            // Int8 is parsed as an unsigned byte, so only 0 to 255 are accepted. Example: "-1"
            // throws OverflowException.
            if (propType == NdfType.Int8) return new NdfInt8(byte.Parse(change.Value));
            if (propType == NdfType.UInt16) return new NdfUInt16(ushort.Parse(change.Value));
            if (propType == NdfType.UInt32) return new NdfUInt32(uint.Parse(change.Value));
            if (propType == NdfType.WString) return new NdfWideString(change.Value);
            if (propType == NdfType.LocalisationHash) return new NdfLocalisationHash(Utils.StringToByteArrayFastest(change.Value));
            if (propType == NdfType.Null) return new NdfNull();
            // Collections and map lists start empty, and any text in the element is ignored.
            if (propType == NdfType.Collection) return new NdfCollection();
            if (propType == NdfType.AnyMapList) return new NdfMapList();
            if (propType == NdfType.ObjectReference)
            {
                //This is necessary to create a reference to a table other than the one we are editing
                NdfObject obj = FindReference(b,
                                              change.Element("reference").Attribute("table").Value,
                                              change.Element("reference").Element("matchconditions")
                                                      .Elements("matchcondition"),
                                              propName);
                if (obj != null)
                {
                    return new NdfObjectReference(obj.Class, obj.Id, false);
                }

                return null;
            }

            if (propType == NdfType.Map)
            {
                // Expects <map><key type="...">text</key><value type="...">text</value></map>, and
                // each half is built by recursion. Here Enum.Parse is case-sensitive, unlike the
                // change's own "type" attribute. Example: key type="Int32" with text "5" gives an
                // NdfInt32 key.
                return new NdfMap(new MapValueHolder(
                                          CreateNdfValue(b,
                                                         change.Element("map").Element("key"),
                                                         (NdfType) Enum.Parse(
                                                                 typeof(NdfType),
                                                                 change.Element("map").Element("key")
                                                                       .Attribute("type")
                                                                       .Value),
                                                         propName),
                                          b),
                                  new MapValueHolder(
                                          CreateNdfValue(b,
                                                         change.Element("map").Element("value"),
                                                         (NdfType) Enum.Parse(
                                                                 typeof(NdfType),
                                                                 change.Element("map").Element("value")
                                                                       .Attribute("type")
                                                                       .Value),
                                                         propName),
                                          b), b);
            }

            // Strings and trans entries must equal exactly one existing table entry. Single throws
            // when there is no match or more than one, so new strings cannot be added this way.
            if (propType == NdfType.String) return new NdfString(b.Strings.Single(s => s.Value == change.Value));
            if (propType == NdfType.TransTableReference) return new NdfTrans(b.Trans.Single(s => s.Value == change.Value));

            Console.WriteLine("WARNING: Unsupported property type {0} found in patch {1}", propType, _name);
            return null;
        }

        /// <summary>
        /// Infers a type from existing data. With a key, it returns the type of the first non-null
        /// item of the list, or of the first non-null value side of a map list. Without a key, it
        /// scans the same property across every instance of the class. Example: Damage is null on
        /// the first instance and Single on the second, so Single is returned.
        /// </summary>
        private NdfType FindType(NdfPropertyValue prop, string key)
        {
            if (key != null)
            {
                if (prop.Value.Type == NdfType.AnyMapList)
                {
                    foreach (CollectionItemValueHolder m in (NdfMapList) prop.Value)
                    {
                        NdfMap map = (NdfMap) m.Value;
                        // map.Value is the value half of the map entry; the key half is not
                        // examined.
                        if (((IValueHolder) map.Value).Value.Type != NdfType.Null)
                        {
                            return ((IValueHolder) map.Value).Value.Type;
                        }
                    }
                }
                else if (prop.Value.Type == NdfType.Collection)
                {
                    foreach (CollectionItemValueHolder c in (NdfCollection) prop.Value)
                    {
                        if (c.Value.Type != NdfType.Null)
                        {
                            return c.Value.Type;
                        }
                    }
                }
            }
            else
            {
                foreach (NdfObject obj in prop.Property.Class.Instances)
                {
                    // A key given for a property that is not a list matches neither branch above,
                    // so the result is Unknown.
                    NdfType t = obj.PropertyValues.Single(pv => pv.Property == prop.Property).Type;
                    if (t != NdfType.Null)
                    {
                        return t;
                    }
                }
            }

            return NdfType.Unknown;
        }

        /// <summary>
        /// Each condition narrows the set left by the previous ones, so order matters. "__order"
        /// picks by position in whatever remains. Property conditions stay deferred, while
        /// reference conditions are materialized with ToList.
        /// </summary>
        private IEnumerable<NdfObject> ApplyMatchFilters(NdfBinary b, IEnumerable<NdfObject> objsToEdit,
                                                         IEnumerable<XElement> matchConditions, string tableName)
        {
            foreach (XElement condition in matchConditions)
            {
                string type = condition.Attribute("type")?.Value;
                // Condition types are compared case-sensitively. A type other than property,
                // referencedby or references is ignored.
                if (string.IsNullOrWhiteSpace(type))
                {
                    Console.WriteLine("INFO: Match condition found in patch {0} has no type, assuming 'property'",
                                      _name);
                    type = "property";
                }

                if (type == "property")
                {
                    string propName = condition.Attribute("property")?.Value;
                    string propValue = condition.Value;
                    // A condition with empty text is skipped entirely and does not empty the set.
                    if ((propName == null) || string.IsNullOrEmpty(condition.Value))
                    {
                        Console.WriteLine("WARNING: Incomplete match condition found in patch {0}", _name);
                        continue;
                    }

                    // Accepts "first", "last" or a zero-based index into the current set. Example:
                    // if 3 objects remain, "2" picks the third and "3" throws
                    // ArgumentOutOfRangeException. "first" or "last" on an empty set throws
                    // InvalidOperationException.
                    if (propName == "__order")
                    {
                        List<NdfObject> obj = new List<NdfObject>();
                        if (propValue == "last")
                        {
                            obj.Add(objsToEdit.Last());
                        }
                        else if (propValue == "first")
                        {
                            obj.Add(objsToEdit.First());
                        }
                        else
                        {
                            obj.Add(objsToEdit.ElementAt(int.Parse(propValue)));
                        }

                        objsToEdit = obj;
                    }
                    else if (propName == "__createdby")
                    {
                        List<NdfObject> obj = new List<NdfObject>();
                        // A name that no ndfcreate has recorded yet yields an empty set, so the
                        // patch then affects nothing.
                        if (CreatedInstances.ContainsKey(propValue.ToUpper()))
                        {
                            // The instance is looked up again in this read of the ndfbin, which is the one saved.
                            NdfObject created = CreatedInstances[propValue.ToUpper()];
                            obj.AddRange(b.Classes.Where(cl => cl.Name == created.Class.Name).SelectMany(cl => cl.Instances).Where(o => o.Id == created.Id));
                        }
                        
                        objsToEdit = obj;
                    }
                    else
                    {
                        // If no object has the property, the set is left unchanged rather than
                        // emptied, so the remaining conditions still apply.
                        if (!objsToEdit.Any(o => o.PropertyValues.Any(p => p.Property.Name == propName)))
                        {
                            Console.WriteLine("WARNING: Unable to locate match property {0} in {1}", propName,
                                              tableName);
                        }
                        else
                        {
                            // Compares each value's ToString() with the condition text exactly.
                            // The lambda captures propName and propValue, which are declared fresh
                            // on each pass of the loop, so deferred evaluation still uses this
                            // condition's values.
                            objsToEdit = objsToEdit.Where(o => o.PropertyValues.Single(pv => pv.Property.Name == propName)
                                                                .Value.ToString() == propValue);
                        }
                    }
                }
                else if (type == "referencedby")
                {
                    // Keeps objects that at least one filtered object of the named table points
                    // to. The reference may sit anywhere in that object's properties, maps or
                    // lists.
                    string refTableName = condition.Attribute("table")?.Value;
                    IEnumerable<NdfObject> refNdfObjects =
                            FindReferences(b,
                                           refTableName,
                                           condition.Element("matchconditions").Elements("matchcondition"),
                                           "[referencedby]");

                    objsToEdit = objsToEdit
                                 .SelectMany(o => refNdfObjects, (o, r) => new {o, r})
                                 .Where(s => HasReference(s.r, s.o))
                                 .Select(s => s.o)
                                 .ToList();
                }
                else if (type == "references")
                {
                    // The reverse direction of referencedby: keeps objects that themselves point
                    // to at least one filtered object of the named table.
                    string refTableName = condition.Attribute("table")?.Value;
                    IEnumerable<NdfObject> refNdfObjects =
                            FindReferences(b,
                                           refTableName,
                                           condition.Element("matchconditions").Elements("matchcondition"),
                                           "[referencedby]");

                    objsToEdit = objsToEdit
                                 .SelectMany(o => refNdfObjects, (o, r) => new {o, r})
                                 .Where(s => HasReference(s.o, s.r))
                                 .Select(s => s.o)
                                 .ToList();
                }
            }

            return objsToEdit;
        }

        /// <summary>
        /// Starts from every instance of the named table and filters it with ApplyMatchFilters.
        /// Because of this recursion, reference conditions can be nested to any depth. Null is
        /// returned when the table does not exist.
        /// </summary>
        private IEnumerable<NdfObject> FindReferences(NdfBinary b, string tableName,
                                                      IEnumerable<XElement> matchConditions,
                                                      string propName)
        {
            if (!b.Classes.Any(c => c.Name == tableName))
            {
                Console.WriteLine("WARNING: No table with name {0} was found for reference {2} in patch {1}",
                                  tableName, _name, propName);
                return null;
            }

            IEnumerable<NdfObject> refNdfObjects = b.Classes.Single(c => c.Name == tableName).Instances;
            refNdfObjects = ApplyMatchFilters(b, refNdfObjects,
                                              matchConditions, tableName);
            return refNdfObjects;
        }

        private NdfObject FindReference(NdfBinary b, string tableName, IEnumerable<XElement> matchConditions,
                                        string propName)
        {
            // Each Any() and Count() call below enumerates the filter chain again.
            IEnumerable<NdfObject> refNdfObjects = FindReferences(b, tableName, matchConditions, tableName);

            if (refNdfObjects == null || !refNdfObjects.Any())
            {
                Console.WriteLine("WARNING: No match was found for reference {0} in patch {1}", propName,
                                  _name);
                return null;
            }

            // When several objects match, the first in table order is used and a warning is
            // printed.
            if (refNdfObjects.Count() > 1)
            {
                Console.WriteLine(
                        "WARNING: Multiple matches were found for reference {0} in patch {1}, the first will be used",
                        propName, _name);
                return refNdfObjects.First();
            }

            return refNdfObjects.First();
        }

        /// <summary>
        /// True when any property value of haystack contains a reference to needle, at any depth.
        /// </summary>
        private bool HasReference(NdfObject haystack, NdfObject needle)
        {
            foreach (NdfPropertyValue pv in haystack.PropertyValues)
            {
                if (HasReference(pv.Value, needle))
                {
                    return true;
                }
            }

            return false;
        }

        private bool HasReference(NdfValueWrapper haystack, NdfObject needle)
        {
            if (haystack.Type == NdfType.ObjectReference)
            {
                NdfObjectReference rh = (NdfObjectReference) haystack;
                // Both the instance id and the class id must match, so an object with the same Id
                // in another table is not counted. A reference whose Class is null compares null
                // with the id and never matches.
                if ((rh.InstanceId == needle.Id) && (rh.Class?.Id == needle.Class.Id))
                {
                    return true;
                }
            }
            else if (haystack.Type == NdfType.Map) // Map
            {
                // A map counts if either its key or its value contains the reference; the key is
                // checked first.
                if (HasReference(((NdfMap) haystack).Key.Value, needle))
                {
                    return true;
                }

                if (HasReference(((MapValueHolder) ((NdfFlatValueWrapper) haystack).Value).Value, needle))
                {
                    return true;
                }
            }
            else if ((haystack.Type == NdfType.Collection) || (haystack.Type == NdfType.AnyMapList)) //Collection or MapList 
            {
                // Lists and map lists are searched item by item, and nested maps and lists are
                // followed by recursion.
                foreach (CollectionItemValueHolder item in (NdfCollection) haystack)
                {
                    if (HasReference(item.Value, needle))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
