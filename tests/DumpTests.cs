/*
 * Checks the patcher's dump action, which writes each table instance of an archive's ndfbin files
 * as its own patch XML, in a folder named for the archive, the file and the class. The first test
 * covers a full dump, how it handles errors, and the file and class filters. The second test shows
 * how a config.xml default match changes the match conditions written for instances and for
 * references to them.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace WGTests
{
    public class DumpTests : TestBase
    {
        public DumpTests()
        {
            // The filters of an earlier dump stay with the one Dump that the program holds
            var dump = (WGPatcher.Actions.Dump)WGPatcher.Program.Actions["dump"];
            dump.SingleContentFile = dump.SingleClass = null;
        }

        /// <summary>
        /// Each dumped file holds its patch as an ndfpatch element directly under the document
        /// root, and this returns that element.
        /// </summary>
        private static XElement DumpedPatch(string path)
        {
            return XDocument.Load(path).Root.Element("ndfpatch");
        }

        [Fact]
        public void DumpWritesOnePatchPerInstanceAndKeepsItsFilters()
        {
            // A file whose bytes are not an ndfbin sits between the two good ones, so the dump
            // must report it and still go on to ammo.ndfbin.
            MakeArchive("a.dat", (UnitsNdf, Units), ("pc/ndf/broken.ndfbin", "not an ndfbin"), ("pc/ndf/ammo.ndfbin", Ammo));

            string output = Patcher("dump", "a.dat");

            // No config.xml exists in the fresh directory, so the dump warns and still runs.
            Assert.Contains("WARNING: Unable to load config.xml", output);
            Assert.Contains("An internal error was encountered while trying to read pc/ndf/broken.ndfbin", output);
            // The path is the archive name without .dat, then the entry path without .ndfbin, then
            // the class, then the instance id: TAmmo instance 1 becomes a/pc/ndf/ammo/TAmmo/1.xml.
            Assert.True(File.Exists("a/pc/ndf/ammo/TAmmo/1.xml"));
            // TUnit has instances 0, 1 and 2, so it gets one file each.
            Assert.Equal(3, Directory.GetFiles("a/pc/ndf/patchable/gfx/everything/TUnit").Length);
            XElement unit = DumpedPatch("a/pc/ndf/patchable/gfx/everything/TUnit/0.xml");
            Assert.Equal("TUnit", (string)unit.Attribute("table"));
            // With no configured match, unit 0 is matched on the value 0.
            Assert.Equal("0", unit.Element("matchconditions").Element("matchcondition").Value);
            string[] weapons = unit.Element("changes").Elements().Where(c => (string)c.Attribute("property") == "Weapons")
                                   .Select(c => (string)c.Attribute("operation")).ToArray();
            // A collection is written as a clear followed by one append per element, and unit 0
            // holds two weapon references.
            Assert.Equal(new[] { "clear", "append", "append" }, weapons);
            // The last map key is off, which is the second entry of unit 0's Speeds, so map order
            // is kept.
            Assert.Equal("off", unit.Descendants("map").Last().Element("key").Value);

            Directory.Delete("a", true);
            // A third argument limits the dump to that ndfbin entry.
            Patcher("dump", "a.dat", "pc/ndf/ammo.ndfbin");
            Assert.Equal(new[] { Path.Combine("a", "pc", "ndf", "ammo") }, Directory.GetDirectories("a/pc/ndf"));

            Directory.Delete("a", true);
            // A fourth argument narrows it further to one class.
            Patcher("dump", "a.dat", UnitsNdf, "TWeapon");
            Assert.Equal(new[] { Path.Combine("a/pc/ndf/patchable/gfx/everything", "TWeapon") }, Directory.GetDirectories("a/pc/ndf/patchable/gfx/everything"));
        }

        [Fact]
        public void DumpMatchesByConfiguredPropertyInTablesAndReferences()
        {
            MakeArchive("b.dat", ("cfg/dump.ndfbin", Units));
            // Tells the dump to match the TWeapon rows of cfg/dump.ndfbin by their Name property
            // instead of the default.
            File.WriteAllText("config.xml", @"<config><defaultmatches>
  <defaultmatch ndf='cfg/dump.ndfbin' table='TWeapon'><matchcondition property='Name'/></defaultmatch>
</defaultmatches></config>");

            Patcher("dump", "b.dat");

            // Weapon instance 4 is named MG, so its condition carries that name.
            XElement weapon = DumpedPatch("b/cfg/dump/TWeapon/4.xml");
            Assert.Equal("Name", (string)weapon.Element("matchconditions").Element("matchcondition").Attribute("property"));
            Assert.Equal("MG", weapon.Element("matchconditions").Element("matchcondition").Value);
            // Unit 1's only reference is Main, which points at weapon 4, and the reference is
            // described by the weapon's Name condition rather than by its id.
            XElement reference = DumpedPatch("b/cfg/dump/TUnit/1.xml").Descendants("reference").Single();
            Assert.Equal("MG", reference.Descendants("matchcondition").Single(m => (string)m.Attribute("property") == "Name").Value);
            // TUnit has no configured match, so it still uses the __order property.
            Assert.Equal("__order", (string)DumpedPatch("b/cfg/dump/TUnit/1.xml").Element("matchconditions").Element("matchcondition").Attribute("property"));
        }
    }
}
