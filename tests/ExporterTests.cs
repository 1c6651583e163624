/*
 * Checks the table exporter, which writes beside the archive, in a folder named after it: each
 * class of an ndfbin file as XML, each .dic dictionary as CSV and each .tgv texture as DDS.
 * Unreadable entries of all three kinds are reported and skipped while the rest still export. A
 * file argument and a class argument narrow the export to one table.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace WGTests
{
    public class ExporterTests : TestBase
    {
        private static string Export(params string[] args)
        {
            return Run(WGTableExporter.Program.Main, args);
        }

        [Fact]
        public void ExporterWritesTablesDictionariesAndTextures()
        {
            // The bytes are a TRAD header and a count of 2, then for each entry eight bytes, a
            // character count and UTF-16 text; the CSV shows the eight bytes as hex, then the
            // text.
            byte[] dic = Encoding.ASCII.GetBytes("TRAD").Concat(new byte[] { 2, 0, 0, 0 })
                .Concat(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 2, 0, 0, 0 }).Concat(Encoding.Unicode.GetBytes("Hi"))
                .Concat(new byte[] { 0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6, 7, 8, 3, 0, 0, 0 }).Concat(Encoding.Unicode.GetBytes("Wö!")).ToArray();
            // The two header numbers reappear at DDS offset 12 in reverse order, and the eight
            // data bytes follow the 128-byte DDS header.
            byte[] tgv = Encoding.ASCII.GetBytes("TGV0").Concat(new byte[] { 2, 0, 0, 0, 1, 0, 0, 0, 10, 20, 30, 40, 50, 60, 70, 80 }).ToArray();
            MakeArchive("a.dat", (UnitsNdf, Units), ("pc/ndf/ammo.ndfbin", Ammo), ("pc/loc/units.dic", dic), ("pc/tex/icon.tgv", tgv),
                        ("pc/ndf/bad.ndfbin", "x"), ("pc/loc/bad.dic", "x"), ("pc/tex/bad.tgv", "TGV0"));

            // With no arguments the exporter prints its usage, and with a missing path it prints a
            // message; neither case throws.
            Assert.Contains("Usage: WGTableExporter.exe", Export());
            Assert.Contains("The specified file missing.dat does not exist", Export("missing.dat"));
            string output = Export("a.dat");

            foreach (string bad in new[] { "pc/ndf/bad.ndfbin", "pc/loc/bad.dic", "pc/tex/bad.tgv" })
                Assert.Contains("An internal error was encountered while trying to read " + bad + "!", output);
            XElement unit = XDocument.Load("a/pc/ndf/patchable/gfx/everything/TUnit.xml").Root.Elements("TUnit").First();
            // Rows sit in a root element named after the class with an s added.
            Assert.Equal("TUnits", unit.Parent.Name);
            Assert.Equal("0", (string)unit.Attribute("id"));
            Assert.Equal("120", unit.Element("Cost").Value);
            // References print as the class name and the instance id.
            Assert.Equal(new[] { "TWeapon #3", "TWeapon #4" }, unit.Element("Weapons").Elements("collectionelement").Select(e => e.Value));
            Assert.Equal("road: 60", unit.Element("Speeds").Element("collectionelement").Value);
            // TSmoke's single instance has no values, but the class still gets a file.
            Assert.True(File.Exists("a/pc/ndf/ammo/TSmoke.xml"));
            Assert.Equal(new[] { "0102030405060708, Hi", "A1B2C3D4E5F60708, Wö!" }, File.ReadAllLines("a/pc/loc/units.csv"));
            byte[] dds = File.ReadAllBytes("a/pc/tex/icon.dds");
            Assert.Equal("DDS ", Encoding.ASCII.GetString(dds, 0, 4));
            Assert.Equal(new byte[] { 1, 0, 0, 0, 2, 0, 0, 0 }, dds.Skip(12).Take(8));
            // In each group of four bytes the first and third are swapped, so 10, 20, 30, 40
            // becomes 30, 20, 10, 40.
            Assert.Equal(new byte[] { 30, 20, 10, 40, 70, 60, 50, 80 }, dds.Skip(128));

            Directory.Delete("a", true);
            Export("a.dat", "pc/ndf/ammo.ndfbin", "TAmmo");
            Assert.Equal(new[] { Path.Combine("a/pc/ndf/ammo", "TAmmo.xml") }, Directory.GetFiles("a", "*", SearchOption.AllDirectories));
        }
    }
}
