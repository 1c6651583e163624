// Stand-in for the moddingSuite library (see README.md): writes an .ndfbin in the form that
// NdfbinReader reads, leaving deleted instances out.
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using moddingSuite.Model.Ndfbin;
using moddingSuite.Model.Ndfbin.Types.AllTypes;

namespace moddingSuite.BL.Ndf
{
    public class NdfbinWriter
    {
        internal const string CompressedMagic = "ZNDF";

        public void Write(Stream stream, NdfBinary binary, bool compressed)
        {
            var root = new XElement("ndfbin");
            foreach (NdfClass cls in binary.Classes)
            {
                var xClass = new XElement("class", new XAttribute("name", cls.Name));
                foreach (NdfProperty property in cls.Properties)
                    xClass.Add(new XElement("property", new XAttribute("name", property.Name)));
                foreach (NdfObject instance in cls.Instances.Where(o => !binary.DeletedInstances.Contains(o)))
                {
                    var xInstance = new XElement("instance", new XAttribute("id", instance.Id));
                    foreach (NdfPropertyValue pv in instance.PropertyValues)
                        xInstance.Add(WriteValue(pv.Value, new XAttribute("property", pv.Property.Name)));
                    xClass.Add(xInstance);
                }
                root.Add(xClass);
            }

            var doc = new XDocument(root);
            if (!compressed)
            {
                doc.Save(stream);
                return;
            }
            stream.Write(Encoding.ASCII.GetBytes(CompressedMagic));
            using (var deflate = new DeflateStream(stream, CompressionLevel.Optimal, true))
            {
                doc.Save(deflate);
            }
        }

        private static XElement WriteValue(NdfValueWrapper value, XAttribute property = null)
        {
            var xValue = new XElement("value", property, new XAttribute("type", value.Type));
            if (value is NdfCollection)
            {
                foreach (CollectionItemValueHolder item in (NdfCollection)value)
                    xValue.Add(WriteValue(item.Value));
            }
            else if (value is NdfMap)
            {
                xValue.Add(WriteValue(((NdfMap)value).Key.Value), WriteValue(((MapValueHolder)((NdfMap)value).Value).Value));
            }
            else if (value is NdfObjectReference)
            {
                var reference = (NdfObjectReference)value;
                if (reference.Class != null)
                    xValue.Add(new XAttribute("class", reference.Class.Name));
                xValue.Add(new XAttribute("instance", reference.InstanceId));
            }
            else if (!(value is NdfNull))
            {
                xValue.Value = value.ToString();
            }
            return xValue;
        }
    }
}
