// Stand-in for the moddingSuite library (see README.md): lists, maps and references.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using moddingSuite.Model.Ndfbin.Types;

namespace moddingSuite.Model.Ndfbin.Types.AllTypes
{
    public class NdfCollection : NdfValueWrapper, IEnumerable<CollectionItemValueHolder>
    {
        private readonly List<CollectionItemValueHolder> _items = new List<CollectionItemValueHolder>();

        public NdfCollection() : this(NdfType.Collection) { }

        protected NdfCollection(NdfType type) : base(type) { }

        public void Add(CollectionItemValueHolder item)
        {
            _items.Add(item);
        }

        public void Clear()
        {
            _items.Clear();
        }

        public bool Remove(CollectionItemValueHolder item)
        {
            return _items.Remove(item);
        }

        public IEnumerator<CollectionItemValueHolder> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            return string.Format("{0} [{1}]", Type, _items.Count);
        }
    }

    /// <summary>
    /// A list whose items are maps.
    /// </summary>
    public class NdfMapList : NdfCollection
    {
        public NdfMapList() : base(NdfType.AnyMapList) { }
    }

    /// <summary>
    /// A key and a value; the flat Value is the value's holder.
    /// </summary>
    public class NdfMap : NdfFlatValueWrapper
    {
        public MapValueHolder Key { get; private set; }

        public NdfMap(MapValueHolder key, MapValueHolder value, NdfBinary manager) : base(NdfType.Map, value)
        {
            Key = key;
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", Key, Value);
        }
    }

    public class NdfObjectReference : NdfValueWrapper
    {
        public NdfClass Class { get; private set; }
        public uint InstanceId { get; private set; }

        /// <summary>
        /// The referenced instance, looked up in the class by id; null when it has none.
        /// </summary>
        public NdfObject Instance
        {
            get { return Class?.Instances.FirstOrDefault(o => o.Id == InstanceId); }
        }

        public NdfObjectReference(NdfClass cls, uint instanceId, bool isDead) : base(NdfType.ObjectReference)
        {
            Class = cls;
            InstanceId = instanceId;
        }

        public override string ToString()
        {
            return Class == null ? "null" : string.Format("{0} #{1}", Class.Name, InstanceId);
        }
    }
}
