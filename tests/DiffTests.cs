/*
 * Runs the patcher's diff command from start to end. It builds two archives from the Units
 * fixture, diffs them and compares the written diff.xml with the expected patch.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace WGTests
{
    public class DiffTests : TestBase
    {
        [Fact]
        public void DiffWritesChangedValuesAndMissingInstances()
        {
            // The changed archive lacks a class, a property and an instance, and changes two values
            MakeArchive("old.dat", ("diff/units.ndfbin", Units.Replace("<ndfbin>", "<ndfbin><class name='TGone'/>")
                .Replace("<property name='Mark'/>", "<property name='Mark'/><property name='Extra'/>")
                .Replace("<instance id='2'>", "<instance id='9'><value property='Name' type='String'>Gone</value></instance><instance id='2'>")));
            // The second archive changes Cost from 120 to 121 and Damage from 4.5 to 5.
            MakeArchive("new.dat", ("diff/units.ndfbin", Units.Replace("'Int32'>120<", "'Int32'>121<").Replace("'Single'>4.5<", "'Single'>5<")));
            File.WriteAllText("config.xml", "<config><defaultmatches><defaultmatch ndf='diff/units.ndfbin' table='TUnit'>"
                              + "<matchcondition property='Name'/></defaultmatch></defaultmatches></config>");

            string output = Patcher("diff", "old.dat", "new.dat");

            Assert.Contains("WARNING: New ndf file diff/units.ndfbin is missing class TGone; it will be ignored", output);
            Assert.Contains("WARNING: New ndf file diff/units.ndfbin class TUnit is missing property Extra; it will be ignored", output);
            // Only changed values appear, each with the second archive's value. Instance 9, which
            // only the first archive holds, is listed with action='create'.
            Assert.Equal(XElement.Parse(@"<wargamepatch>
  <table name='TUnit'>
    <instance id='0'><change property='Cost' operation='set' type='Int32'>121</change></instance>
    <instance id='9' action='create'/>
  </table>
  <table name='TWeapon'>
    <instance id='3'><change property='Damage' operation='set' type='Single'>5</change></instance>
  </table>
</wargamepatch>").ToString(), XDocument.Load("diff.xml").Root.ToString());

            // Diffing an archive against itself produces a patch with no tables.
            Patcher("diff", "new.dat", "new.dat");
            Assert.Empty(XDocument.Load("diff.xml").Root.Elements());
        }
    }
}
