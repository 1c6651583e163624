// Stand-in for the moddingSuite library (see README.md): reads an .ndfbin, an XML document of
// classes, their properties and instances; "ZNDF" and the document deflated is its compressed form.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using moddingSuite.Model.Ndfbin;
using moddingSuite.Model.Ndfbin.Types;
using moddingSuite.Model.Ndfbin.Types.AllTypes;
using moddingSuite.Util;

namespace moddingSuite.BL.Ndf
{
    public class NdfbinReader
    {
        /// <summary>
        /// Throws InvalidDataException for bytes that are not an ndfbin.
        /// </summary>
        public NdfBinary Read(byte[] data)
        {
            var binary = new NdfBinary();
            try
            {
                Stream stream = new MemoryStream(data);
                if (data.Length >= 4 && Encoding.ASCII.GetString(data, 0, 4) == NdfbinWriter.CompressedMagic)
                {
                    binary.Header.IsCompressedBody = true;
                    stream = new DeflateStream(new MemoryStream(data, 4, data.Length - 4), CompressionMode.Decompress);
                }
                XDocument doc;
                using (stream)
                {
                    doc = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
                }
                if (doc.Root.Name != "ndfbin")
                    throw new InvalidDataException("The root element is not ndfbin");

                // Every class is made before any value, so that a reference can name a later class.
                foreach (XElement xClass in doc.Root.Elements("class"))
                {
                    var cls = new NdfClass((uint)binary.Classes.Count, (string)xClass.Attribute("name"));
                    foreach (XElement xProperty in xClass.Elements("property"))
                        cls.Properties.Add(new NdfProperty(cls, (string)xProperty.Attribute("name")));
                    binary.Classes.Add(cls);
                }
                foreach (XElement xClass in doc.Root.Elements("class"))
                {
                    NdfClass cls = binary.Classes.First(c => c.Name == (string)xClass.Attribute("name"));
                    foreach (XElement xInstance in xClass.Elements("instance"))
                    {
                        NdfObject instance = NdfBinary.AddInstance(cls, (uint)xInstance.Attribute("id"));
                        foreach (XElement xValue in xInstance.Elements("value"))
                        {
                            instance.PropertyValues.Single(pv => pv.Property.Name == (string)xValue.Attribute("property"))
                                .Value = ReadValue(binary, xValue);
                        }
                    }
                }
            }
            catch (Exception e) when (!(e is InvalidDataException))
            {
                throw new InvalidDataException("Not an ndfbin: " + e.Message, e);
            }
            return binary;
        }

        private static NdfValueWrapper ReadValue(NdfBinary binary, XElement xValue)
        {
            string text = xValue.Value;
            NdfType type = Enum.Parse<NdfType>((string)xValue.Attribute("type"));
            switch (type)
            {
                case NdfType.Boolean: return new NdfBoolean(bool.Parse(text));
                case NdfType.Int8: return new NdfInt8(byte.Parse(text));
                case NdfType.Int16: return new NdfInt16(short.Parse(text));
                case NdfType.Int32: return new NdfInt32(int.Parse(text));
                case NdfType.UInt16: return new NdfUInt16(ushort.Parse(text));
                case NdfType.UInt32: return new NdfUInt32(uint.Parse(text));
                case NdfType.Single: return new NdfSingle(float.Parse(text));
                case NdfType.Double: return new NdfDouble(double.Parse(text));
                case NdfType.Guid: return new NdfGuid(Guid.Parse(text));
                case NdfType.WString: return new NdfWideString(text);
                case NdfType.String: return new NdfString(NdfBinary.Intern(binary.Strings, text));
                case NdfType.TransTableReference: return new NdfTrans(NdfBinary.Intern(binary.Trans, text));
                case NdfType.LocalisationHash: return new NdfLocalisationHash(Utils.StringToByteArrayFastest(text.Trim()));
                case NdfType.Null: return new NdfNull();
                case NdfType.ObjectReference:
                    string className = (string)xValue.Attribute("class");
                    return new NdfObjectReference(className == null ? null : binary.Classes.First(c => c.Name == className),
                                                  (uint?)xValue.Attribute("instance") ?? 0, false);
                case NdfType.Map:
                    XElement[] pair = xValue.Elements("value").ToArray();
                    if (pair.Length != 2)
                        throw new InvalidDataException("A map holds a key and a value");
                    return new NdfMap(new MapValueHolder(ReadValue(binary, pair[0]), binary),
                                      new MapValueHolder(ReadValue(binary, pair[1]), binary), binary);
                case NdfType.Collection:
                case NdfType.AnyMapList:
                    NdfCollection list = type == NdfType.Collection ? new NdfCollection() : new NdfMapList();
                    foreach (XElement xItem in xValue.Elements("value"))
                        list.Add(new CollectionItemValueHolder(ReadValue(binary, xItem), binary));
                    return list;
                default:
                    throw new InvalidDataException("Unsupported value type " + type);
            }
        }
    }
}
