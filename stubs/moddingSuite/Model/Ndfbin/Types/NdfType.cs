// Stand-in for the moddingSuite library (see README.md): the kinds of value a table holds.
namespace moddingSuite.Model.Ndfbin.Types
{
    public enum NdfType
    {
        Boolean,
        Int8,
        Int16,
        Int32,
        UInt16,
        UInt32,
        Single,
        Double,
        Guid,
        WString,
        String,
        TransTableReference,
        LocalisationHash,
        ObjectReference,
        Map,
        Collection,
        AnyMapList,
        Null,
        Unknown
    }
}
