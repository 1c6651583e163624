// Stand-in for the moddingSuite library (see README.md): the values a property holds. A scalar's
// ToString is the text that its type's Parse reads back.
using System;
using moddingSuite.Model.Ndfbin.Types;

namespace moddingSuite.Model.Ndfbin.Types.AllTypes
{
    public abstract class NdfValueWrapper
    {
        public NdfType Type { get; private set; }

        protected NdfValueWrapper(NdfType type)
        {
            Type = type;
        }
    }

    public abstract class NdfFlatValueWrapper : NdfValueWrapper
    {
        public object Value { get; set; }

        protected NdfFlatValueWrapper(NdfType type, object value) : base(type)
        {
            Value = value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    public class NdfBoolean : NdfFlatValueWrapper
    {
        public NdfBoolean(bool value) : base(NdfType.Boolean, value) { }
    }

    public class NdfInt8 : NdfFlatValueWrapper
    {
        public NdfInt8(byte value) : base(NdfType.Int8, value) { }
    }

    public class NdfInt16 : NdfFlatValueWrapper
    {
        public NdfInt16(short value) : base(NdfType.Int16, value) { }
    }

    public class NdfInt32 : NdfFlatValueWrapper
    {
        public NdfInt32(int value) : base(NdfType.Int32, value) { }
    }

    public class NdfUInt16 : NdfFlatValueWrapper
    {
        public NdfUInt16(ushort value) : base(NdfType.UInt16, value) { }
    }

    public class NdfUInt32 : NdfFlatValueWrapper
    {
        public NdfUInt32(uint value) : base(NdfType.UInt32, value) { }
    }

    public class NdfSingle : NdfFlatValueWrapper
    {
        public NdfSingle(float value) : base(NdfType.Single, value) { }
    }

    public class NdfDouble : NdfFlatValueWrapper
    {
        public NdfDouble(double value) : base(NdfType.Double, value) { }
    }

    public class NdfGuid : NdfFlatValueWrapper
    {
        public NdfGuid(Guid value) : base(NdfType.Guid, value) { }
    }

    public class NdfWideString : NdfFlatValueWrapper
    {
        public NdfWideString(string value) : base(NdfType.WString, value) { }
    }

    /// <summary>
    /// Holds an entry of the binary's Strings table.
    /// </summary>
    public class NdfString : NdfFlatValueWrapper
    {
        public NdfString(NdfTableEntry value) : base(NdfType.String, value) { }
    }

    /// <summary>
    /// Holds an entry of the binary's Trans table.
    /// </summary>
    public class NdfTrans : NdfFlatValueWrapper
    {
        public NdfTrans(NdfTableEntry value) : base(NdfType.TransTableReference, value) { }
    }

    public class NdfLocalisationHash : NdfFlatValueWrapper
    {
        public NdfLocalisationHash(byte[] value) : base(NdfType.LocalisationHash, value) { }

        public override string ToString()
        {
            return Convert.ToHexString((byte[])Value);
        }
    }

    public class NdfNull : NdfValueWrapper
    {
        public NdfNull() : base(NdfType.Null) { }

        public override string ToString()
        {
            return "null";
        }
    }
}
