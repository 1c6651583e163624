// Stand-in for the moddingSuite library (see README.md): the tables of one .ndfbin.
using System.Collections.Generic;
using System.Linq;
using moddingSuite.Model.Ndfbin.Types.AllTypes;

namespace moddingSuite.Model.Ndfbin
{
    public class NdfHeader
    {
        public bool IsCompressedBody { get; set; }
    }

    /// <summary>
    /// An entry of the Strings or Trans table.
    /// </summary>
    public class NdfTableEntry
    {
        public string Value { get; private set; }

        public NdfTableEntry(string value)
        {
            Value = value;
        }

        public override string ToString()
        {
            return Value;
        }
    }

    public class NdfBinary
    {
        public NdfHeader Header { get; } = new NdfHeader();
        public List<NdfClass> Classes { get; } = new List<NdfClass>();
        public List<NdfTableEntry> Strings { get; } = new List<NdfTableEntry>();
        public List<NdfTableEntry> Trans { get; } = new List<NdfTableEntry>();

        /// <summary>
        /// Deleted instances stay in their class's Instances list; the writer leaves them out.
        /// </summary>
        internal HashSet<NdfObject> DeletedInstances { get; } = new HashSet<NdfObject>();

        /// <summary>
        /// Adds an instance with the next id that no instance of the binary uses, every property Null.
        /// </summary>
        public NdfObject CreateInstanceOf(NdfClass cls, bool isTopObject)
        {
            uint id = Classes.SelectMany(c => c.Instances).Select(o => o.Id + 1).DefaultIfEmpty(0u).Max();
            return AddInstance(cls, id);
        }

        public void DeleteInstance(NdfObject instance)
        {
            DeletedInstances.Add(instance);
        }

        internal static NdfObject AddInstance(NdfClass cls, uint id)
        {
            var instance = new NdfObject(cls, id);
            foreach (NdfProperty property in cls.Properties)
                instance.PropertyValues.Add(new NdfPropertyValue(property, new NdfNull()));
            cls.Instances.Add(instance);
            return instance;
        }

        /// <summary>
        /// Returns the table's entry for the text, adding it when the text is new.
        /// </summary>
        internal static NdfTableEntry Intern(List<NdfTableEntry> table, string text)
        {
            NdfTableEntry entry = table.FirstOrDefault(e => e.Value == text);
            if (entry == null)
            {
                entry = new NdfTableEntry(text);
                table.Add(entry);
            }
            return entry;
        }
    }
}
