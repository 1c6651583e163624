/*
 * Gives each test a fresh temporary working directory, then restores the old directory and console
 * afterward, because the programs under test use relative paths and print to the console. Tests
 * build zip archives whose entries hold the XML ndfbin text below or raw bytes. They run a
 * program's Main through Run to capture its output and read results back with ReadNdf and Val.
 * xUnit creates a new instance for each test, so the constructor and Dispose bracket every test.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using moddingSuite.BL;
using moddingSuite.BL.Ndf;
using moddingSuite.Model.Ndfbin;
using moddingSuite.Model.Ndfbin.Types.AllTypes;
using Xunit;

// Every command reads and writes the working directory, and the programs keep state in statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WGTests
{
    /// <summary>
    /// Runs each test in a fresh working directory and gives it archives made in the stand-in's formats.
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        /// <summary>
        /// Dump and export paths are built from this entry path without its extension, placed under
        /// the archive's name.
        /// </summary>
        protected const string UnitsNdf = "pc/ndf/patchable/gfx/everything.ndfbin";

        /// <summary>
        /// Instance ids run on across classes, so references name weapons 3 and 4. Unit 1 nests a
        /// collection inside Weapons, and unit 2 has a Main reference with no class and Weapons
        /// made of plain numbers.
        /// </summary>
        protected const string Units = @"<ndfbin>
  <class name='TUnit'>
    <property name='Name'/><property name='Cost'/><property name='Weapons'/><property name='Speeds'/><property name='Main'/><property name='Title'/><property name='Mark'/>
    <instance id='0'>
      <value property='Name' type='String'>T-72</value>
      <value property='Cost' type='Int32'>120</value>
      <value property='Weapons' type='Collection'><value type='ObjectReference' class='TWeapon' instance='3'/><value type='ObjectReference' class='TWeapon' instance='4'/></value>
      <value property='Speeds' type='AnyMapList'>
        <value type='Map'><value type='WString'>road</value><value type='Single'>60</value></value>
        <value type='Map'><value type='WString'>off</value><value type='Collection'><value type='Int32'>1</value></value></value>
      </value>
      <value property='Main' type='ObjectReference' class='TWeapon' instance='3'/>
      <value property='Title' type='TransTableReference'>tank</value>
    </instance>
    <instance id='1'>
      <value property='Name' type='String'>M1</value>
      <value property='Cost' type='Int32'>150</value>
      <value property='Weapons' type='Collection'><value type='Collection'><value type='Int16'>7</value><value type='Int16'>8</value></value></value>
      <value property='Main' type='ObjectReference' class='TWeapon' instance='4'/>
    </instance>
    <instance id='2'>
      <value property='Name' type='String'>Leo</value>
      <value property='Cost' type='Int32'>140</value><value property='Main' type='ObjectReference' instance='3'/>
      <value property='Weapons' type='Collection'><value type='Int32'>1</value><value type='Int32'>2</value><value type='Int32'>3</value></value>
    </instance>
  </class>
  <class name='TWeapon'>
    <property name='Name'/><property name='Damage'/><property name='Tags'/>
    <instance id='3'><value property='Name' type='WString'>Gun</value><value property='Damage' type='Single'>4.5</value>
      <value property='Tags' type='Collection'><value type='WString'>a</value></value></instance>
    <instance id='4'><value property='Name' type='WString'>MG</value><value property='Damage' type='Single'>1</value></instance>
  </class>
</ndfbin>";

        /// <summary>
        /// TAmmo ids start again at 0, and TSmoke has one instance with no values.
        /// </summary>
        protected const string Ammo = @"<ndfbin><class name='TAmmo'><property name='Caliber'/>
  <instance id='0'><value property='Caliber' type='UInt16'>125</value></instance>
  <instance id='1'><value property='Caliber' type='UInt16'>7</value></instance>
</class><class name='TSmoke'><property name='Time'/><instance id='0'/></class></ndfbin>";

        /// <summary>
        /// Field initialisers run before the constructor changes directory, so these capture the
        /// state that Dispose restores.
        /// </summary>
        private readonly string _oldDir = Directory.GetCurrentDirectory();
        private readonly TextWriter _oldOut = Console.Out;
        /// <summary>
        /// Each test gets a new, uniquely named folder under the system temp path.
        /// </summary>
        protected readonly string Dir = Directory.CreateTempSubdirectory("wgtests").FullName;

        protected TestBase()
        {
            Directory.SetCurrentDirectory(Dir);
        }

        public void Dispose()
        {
            // The test leaves Dir before deleting it, because a process's current directory cannot
            // be removed on Windows.
            Console.SetOut(_oldOut);
            Directory.SetCurrentDirectory(_oldDir);
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// Runs a program's Main and returns what it printed.
        /// </summary>
        protected static string Run(Action<string[]> main, params string[] args)
        {
            // A new writer for each call limits the result to that call's output. The console
            // stays redirected until Dispose, and an exception from main propagates with nothing
            // returned.
            var output = new StringWriter();
            Console.SetOut(output);
            main(args);
            return output.ToString();
        }

        protected static string Patcher(params string[] args)
        {
            return Run(WGPatcher.Program.Main, args);
        }

        protected static void MakeArchive(string path, params (string Name, object Data)[] entries)
        {
            // Create mode fails if the file already exists, so each archive path can be made only
            // once per test.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    using (var stream = zip.CreateEntry(entry.Name).Open())
                        stream.Write(entry.Data as byte[] ?? Encoding.UTF8.GetBytes((string)entry.Data));
                }
            }
        }

        protected static NdfBinary ReadNdf(string datPath, string entry)
        {
            var dat = new EdataManager(datPath);
            dat.ParseEdataFile();
            // Single throws unless exactly one entry has this path.
            return new NdfbinReader().Read(dat.GetRawData(dat.Files.Single(f => f.Path == entry)));
        }

        /// <summary>
        /// A property's value as text, lists and maps spelled out, e.g. "[1, road: 60]".
        /// </summary>
        protected static string Val(NdfBinary b, string table, int index, string property)
        {
            // index is a position in Instances, not an instance id.
            NdfClass c = b.Classes.Single(cl => cl.Name == table);
            return Show(c.Instances[index].PropertyValues.Single(pv => pv.Property.Name == property).Value);
        }

        private static string Show(NdfValueWrapper value)
        {
            // Show recurses, so nested collections and maps are spelled out; a map whose value is
            // a collection shows as, for example, "off: [1]".
            if (value is NdfCollection)
                return "[" + string.Join(", ", ((NdfCollection)value).Select(i => Show(i.Value))) + "]";
            if (value is NdfMap)
                return Show(((NdfMap)value).Key.Value) + ": " + Show(((MapValueHolder)((NdfMap)value).Value).Value);
            // Any other value uses its own ToString.
            return value.ToString();
        }
    }
}
