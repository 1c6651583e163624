/*
 * Each test starts from an archive a.dat that holds the units table and an ammo table. It writes
 * XML patch files, runs the patcher on them and reads the tables back out of a_patched.dat,
 * comparing values as text. Apply is the common path: it wraps patch elements in a wargamepatch
 * root, fills in the units path and reads the units table of the result. Patch elements run one
 * after another, so later patches see the edits of earlier ones, and several expected values
 * depend on that order. The source archive is never written to, and two tests check this byte for
 * byte.
 */
using System.IO;
using System.Linq;
using moddingSuite.Model.Ndfbin;
using Xunit;

namespace WGTests
{
    public class PatchTests : TestBase
    {
        public PatchTests()
        {
            // xUnit makes a new instance of the class for every test, so each test rebuilds the
            // same two-entry archive before it runs.
            MakeArchive("a.dat", (UnitsNdf, Units), ("pc/ndf/ammo.ndfbin", Ammo));
        }

        /// <summary>
        /// Applies one patch file holding the given patch elements and reads the units table back.
        /// </summary>
        private static NdfBinary Apply(string patches, string action = "apply")
        {
            // Every UNITS in the text, inside an attribute or not, becomes the units table path,
            // which keeps the patch bodies in the tests short.
            File.WriteAllText("p.xml", "<wargamepatch>" + patches.Replace("UNITS", UnitsNdf) + "</wargamepatch>");
            Patcher(action, "a.dat", "p.xml");
            // The result is always read from a_patched.dat, whatever the action, while a.dat stays
            // as built, so every call patches the same starting data.
            return ReadNdf("a_patched.dat", UnitsNdf);
        }

        [Fact]
        public void ApplyChangesTheCopyAndLeavesTheOriginal()
        {
            byte[] original = File.ReadAllBytes("a.dat");

            // __order counts instances from zero in table order, so 1 picks the second TUnit and
            // the first keeps its Cost of 120.
            NdfBinary b = Apply(@"<ndfpatch ndf='UNITS' table='TUnit'>
  <matchconditions><matchcondition property='__order'>1</matchcondition></matchconditions>
  <changes><change property='Cost' operation='set' type='Int32'>999</change></changes></ndfpatch>");

            Assert.Equal("999", Val(b, "TUnit", 1, "Cost"));
            Assert.Equal("120", Val(b, "TUnit", 0, "Cost"));
            Assert.Equal(original, File.ReadAllBytes("a.dat"));
        }

        [Fact]
        public void OperationsEditPropertiesListsAndMapLists()
        {
            NdfBinary b = Apply(@"
<ndfpatch ndf='UNITS' table='TUnit'><matchconditions><matchcondition property='__order'>0</matchcondition></matchconditions><changes>
  <change property='Speeds' operation='set' key='road' type='Single'>80</change>
  <change property='Speeds' operation='select' key='off'/>
  <change operation='append' type='Int32'>2</change>
  <change operation='unselect'/>
  <change property='Speeds' operation='append' type='Map'><map><key type='WString'>air</key><value type='Boolean'>True</value></map></change>
  <change property='Weapons' operation='null'/>
  <change property='Main' operation='null'/>
  <change property='Cost'>130</change>
</changes></ndfpatch>
<ndfpatch ndf='UNITS' table='TUnit'><matchconditions><matchcondition property='__order'>1</matchcondition></matchconditions><changes>
  <change property='Weapons' operation='select' key='0'/>
  <change operation='append' type='Int16'>9</change>
  <change operation='unselect'/>
  <change property='Weapons' operation='add' type='Int8'>200</change>
</changes></ndfpatch>
<ndfpatch ndf='UNITS' table='TUnit'><matchconditions><matchcondition property='__order'>2</matchcondition></matchconditions><changes>
  <change property='Weapons' operation='set' key='1' type='Int32'>20</change>
  <change property='Weapons' operation='delete' key='0'/>
  <change property='Weapons' operation='append' type='Int32'>4</change>
  <change property='Weapons' operation='null' key='2'/>
</changes></ndfpatch>
<ndfpatch ndf='UNITS' table='TWeapon'><matchconditions><matchcondition property='Name'>Gun</matchcondition></matchconditions><changes>
  <change property='Tags' operation='clear'/>
</changes></ndfpatch>
<ndfpatch ndf='UNITS' table='TUnit'><changes>
  <change property='Weapons' operation='select'/>
  <change operation='append' type='Int32'>5</change>
</changes></ndfpatch>");

            // Speeds is a map list whose off entry held [1]. Select moves the keyless append into
            // that entry, giving [1, 2]. Unselect returns to the property, and the appended Map
            // becomes a new air pair at the end.
            Assert.Equal("[road: 80, off: [1, 2], air: True]", Val(b, "TUnit", 0, "Speeds"));
            // The last patch has no match conditions and reaches every TUnit, yet the Weapons of
            // instance 0, nulled earlier, stays null instead of gaining 5.
            Assert.Equal("null", Val(b, "TUnit", 0, "Weapons"));
            Assert.Equal("null", Val(b, "TUnit", 0, "Main"));
            Assert.Equal("130", Val(b, "TUnit", 0, "Cost"));
            // Select with key 0 enters the nested list [7, 8], so the Int16 9 lands inside it. Add
            // then puts 200 after that list, as append would, and the last patch adds 5.
            Assert.Equal("[[7, 8, 9], 200, 5]", Val(b, "TUnit", 1, "Weapons"));
            // Weapons of instance 2 held three items, the last being 3. Setting index 1 to 20 and
            // deleting index 0 gives [20, 3], and append gives [20, 3, 4]. Null at key 2 replaces
            // the 4, then the last patch appends 5; keys count positions after the earlier
            // changes.
            Assert.Equal("[20, 3, null, 5]", Val(b, "TUnit", 2, "Weapons"));
            // Clear leaves an empty list, not null.
            Assert.Equal("[]", Val(b, "TWeapon", 0, "Tags"));
        }

        [Fact]
        public void ValuesOfEveryTypeAreBuilt()
        {
            // Each tuple gives the type name, the text inside the change and the text expected
            // back. Int8 accepts 200 because it is held as an unsigned byte. Null, Collection and
            // AnyMapList get empty text, and a reference comes back as the table name with the
            // matched weapon's id, 4.
            var types = new[]
            {
                ("Boolean", "True", "True"), ("Single", "1.5", "1.5"), ("Double", "1.2345678901", "1.2345678901"),
                ("Guid", "00000000-0000-0000-0000-000000000001", "00000000-0000-0000-0000-000000000001"),
                ("Int16", "-3", "-3"), ("Int32", "70000", "70000"), ("Int8", "200", "200"), ("UInt16", "65535", "65535"),
                ("UInt32", "4000000000", "4000000000"), ("WString", "wide", "wide"), ("LocalisationHash", "00FF10", "00FF10"),
                ("Null", "", "null"), ("Collection", "", "[]"), ("AnyMapList", "", "[]"), ("String", "M1", "M1"),
                ("TransTableReference", "tank", "tank"),
                ("ObjectReference", "<reference table='TWeapon'><matchconditions><matchcondition property='Name'>MG</matchcondition></matchconditions></reference>", "TWeapon #4"),
                ("Map", "<map><key type='WString'>k</key><value type='Int32'>3</value></map>", "k: 3"),
            };
            for (int i = 0; i < types.Length; i++)
            {
                // Each round patches the unchanged a.dat again, so every type is written onto the
                // original Mark of the unit named Leo, which is instance 2.
                NdfBinary b = Apply("<ndfpatch ndf='UNITS' table='TUnit'><matchconditions><matchcondition property='Name'>Leo</matchcondition></matchconditions><changes>"
                                    + "<change property='Mark' type='" + types[i].Item1 + "'>" + types[i].Item2 + "</change></changes></ndfpatch>");
                Assert.Equal(types[i].Item3, Val(b, "TUnit", 2, "Mark"));
            }
        }

        [Fact]
        public void InstancesAreCreatedEditedAndDeleted()
        {
            // The first patch spells __createdby in lower case and still finds the instance that
            // ndfcreate made under the name NewGun. The second needs both of its conditions to
            // hold, and after the rename to Cannon the Name condition fails.
            Apply(@"
<ndfcreate name='NewGun' ndf='UNITS' table='TWeapon'/>
<ndfpatch ndf='UNITS' table='TWeapon'><matchconditions><matchcondition property='__createdby'>newgun</matchcondition></matchconditions>
  <changes><change property='Name' type='WString'>Cannon</change></changes></ndfpatch>
<ndfpatch ndf='UNITS' table='TWeapon'><matchconditions><matchcondition property='__createdby'>NewGun</matchcondition>
  <matchcondition property='Name'>Gun</matchcondition></matchconditions><changes><change property='Damage' type='Single'>7</change></changes></ndfpatch>
<ndfadd ndf='pc/ndf/ammo.ndfbin' table='TAmmo'/>
<ndfdelete ndf='pc/ndf/ammo.ndfbin' table='TAmmo'><matchconditions><matchcondition property='Caliber'>125</matchcondition></matchconditions></ndfdelete>
<ndfdelete ndf='pc/ndf/ammo.ndfbin' table='TSmoke'/>");

            NdfClass weapons = ReadNdf("a_patched.dat", UnitsNdf).Classes[1];
            // The created weapon goes after the two existing ones, 3 and 4, with id 5.
            Assert.Equal(new uint[] { 3, 4, 5 }, weapons.Instances.Select(o => o.Id));
            Assert.Equal("Cannon", weapons.Instances[2].PropertyValues[0].Value.ToString());
            // Its second property was never set, which shows the patch with two conditions matched
            // nothing.
            Assert.Equal("null", weapons.Instances[2].PropertyValues[1].Value.ToString());
            NdfBinary ammo = ReadNdf("a_patched.dat", "pc/ndf/ammo.ndfbin");
            // TAmmo keeps ids 1 and 2 after the ndfadd and the delete of the caliber-125
            // instances, and an ndfdelete with no conditions empties TSmoke.
            Assert.Equal(new uint[] { 1, 2 }, ammo.Classes[0].Instances.Select(o => o.Id));
            Assert.Empty(ammo.Classes[1].Instances);
        }

        [Fact]
        public void MatchConditionsSelectTheInstances()
        {
            // The patch action is expected to write the same a_patched.dat that apply does.
            NdfBinary b = Apply(@"
<ndfpatch ndf='UNITS' table='TUnit'><matchconditions><matchcondition property='Name'>M1</matchcondition></matchconditions>
  <changes><change property='Mark' type='Int32'>1</change></changes></ndfpatch>
<ndfpatch ndf='UNITS' table='TUnit'><matchconditions><matchcondition property='__order'>first</matchcondition></matchconditions>
  <changes><change property='Mark' type='Int32'>2</change></changes></ndfpatch>
<ndfpatch ndf='UNITS' table='TUnit'><matchconditions><matchcondition property='__order'>last</matchcondition></matchconditions>
  <changes><change property='Mark' type='Int32'>3</change></changes></ndfpatch>
<ndfpatch ndf='UNITS' table='TWeapon'><matchconditions><matchcondition property='__order'>0</matchcondition></matchconditions>
  <changes><change property='Damage'>9</change></changes></ndfpatch>
<ndfpatch ndf='UNITS' table='TWeapon'><matchconditions><matchcondition type='referencedby' table='TUnit'>
  <matchconditions><matchcondition property='Name'>M1</matchcondition></matchconditions></matchcondition></matchconditions>
  <changes><change property='Name'>Ref</change></changes></ndfpatch>
<ndfpatch ndf='UNITS' table='TUnit'><matchconditions><matchcondition type='references' table='TWeapon'>
  <matchconditions><matchcondition property='Name'>Gun</matchcondition></matchconditions></matchcondition></matchconditions>
  <changes><change property='Cost'>5</change></changes></ndfpatch>", "patch");

            // M1 is instance 1, so first and last reach instances 0 and 2, and each of the three
            // patches touches a separate unit.
            Assert.Equal(new[] { "2", "1", "3" }, Enumerable.Range(0, 3).Select(i => Val(b, "TUnit", i, "Mark")));
            Assert.Equal(new[] { "9", "1" }, Enumerable.Range(0, 2).Select(i => Val(b, "TWeapon", i, "Damage")));
            // Referencedby selects the weapons that the unit named M1 points to, which is only
            // weapon 1. That weapon becomes Ref, while its Damage keeps 1.
            Assert.Equal(new[] { "Gun", "Ref" }, Enumerable.Range(0, 2).Select(i => Val(b, "TWeapon", i, "Name")));
            // References selects the units that point at the weapon named Gun, and only unit 0
            // does, so only its Cost becomes 5.
            Assert.Equal(new[] { "5", "150", "140" }, Enumerable.Range(0, 3).Select(i => Val(b, "TUnit", i, "Cost")));
        }

        [Fact]
        public void BadPatchesAreReportedAndSkipped()
        {
            byte[] original = File.ReadAllBytes("a.dat");
            File.WriteAllText("bad.xml", "not xml");
            File.WriteAllText("root.xml", "<patches><ndfpatch/></patches>");
            File.WriteAllText("p.xml", @"<wargamepatch><ndfpatch name='P' ndf='" + UnitsNdf + @"' table='TUnit'><changes>
  <change property='Cost' operation='bogus'>1</change>
  <change property='Nope'>1</change>
  <change property='Weapons' operation='delete'/>
  <change property='Cost'>77</change>
</changes></ndfpatch></wargamepatch>");

            // Three patch files go into one run. A file that is not XML and a file with the wrong
            // root are each reported, and the run goes on to the next file.
            string output = Patcher("apply", "a.dat", "bad.xml", "root.xml", "p.xml");

            Assert.Contains("ERROR: Parse error encountered in bad.xml", output);
            Assert.Contains("ERROR: XML file is in incorrect format or contains no patches!", output);
            Assert.Contains("WARNING: Unknown operation bogus found in patch P, skipping", output);
            Assert.Contains("WARNING: Patch P references property Nope which was not found on table TUnit, skipping", output);
            // A delete on a list property needs a key, so a keyless delete is skipped.
            Assert.Contains("WARNING: List property Weapons for patch P has no key specified, skipping", output);
            // P has no match conditions, so its last change still sets Cost 77 on every TUnit even
            // though the three changes before it were skipped.
            Assert.Equal("77", Val(ReadNdf("a_patched.dat", UnitsNdf), "TUnit", 2, "Cost"));
            Assert.Equal(original, File.ReadAllBytes("a.dat"));
            // A missing archive is reported in the output text rather than ending the test with an
            // exception.
            Assert.Contains("ERROR: Unable to open specified .DAT file for editing!", Patcher("apply", "missing.dat", "p.xml"));
        }
    }
}
