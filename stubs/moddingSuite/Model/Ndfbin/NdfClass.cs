// Stand-in for the moddingSuite library (see README.md): a table, its properties and instances.
using System.Collections.Generic;
using moddingSuite.Model.Ndfbin.Types;
using moddingSuite.Model.Ndfbin.Types.AllTypes;

namespace moddingSuite.Model.Ndfbin
{
    public class NdfClass
    {
        /// <summary>
        /// The class's position among the binary's classes.
        /// </summary>
        public uint Id { get; private set; }
        public string Name { get; private set; }
        public List<NdfProperty> Properties { get; } = new List<NdfProperty>();
        public List<NdfObject> Instances { get; } = new List<NdfObject>();

        public NdfClass(uint id, string name)
        {
            Id = id;
            Name = name;
        }
    }

    public class NdfProperty
    {
        public string Name { get; private set; }
        public NdfClass Class { get; private set; }

        public NdfProperty(NdfClass cls, string name)
        {
            Class = cls;
            Name = name;
        }
    }

    public class NdfObject
    {
        public uint Id { get; private set; }
        public NdfClass Class { get; private set; }
        public List<NdfPropertyValue> PropertyValues { get; } = new List<NdfPropertyValue>();

        public NdfObject(NdfClass cls, uint id)
        {
            Class = cls;
            Id = id;
        }
    }

    public interface IValueHolder
    {
        NdfValueWrapper Value { get; set; }
    }

    public class NdfPropertyValue : IValueHolder
    {
        public NdfProperty Property { get; private set; }
        public NdfValueWrapper Value { get; set; }
        public NdfType Type { get { return Value.Type; } }

        public NdfPropertyValue(NdfProperty property, NdfValueWrapper value)
        {
            Property = property;
            Value = value;
        }
    }

    public class CollectionItemValueHolder : IValueHolder
    {
        public NdfValueWrapper Value { get; set; }

        /// <summary>
        /// The manager argument is dropped in this stub, whereas moddingSuite's holder keeps it as
        /// its Manager.
        /// </summary>
        public CollectionItemValueHolder(NdfValueWrapper value, NdfBinary manager)
        {
            Value = value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    public class MapValueHolder : CollectionItemValueHolder
    {
        public MapValueHolder(NdfValueWrapper value, NdfBinary manager) : base(value, manager)
        {
        }
    }
}
