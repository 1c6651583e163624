/*
 * Builds numbered folders of archives, runs the index action and compares index.csv, which maps
 * each entry path to the archive it is taken from, relative to the given folder.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace WGTests
{
    public class IndexTests : TestBase
    {
        [Fact]
        public void IndexNamesTheNewestArchiveOfEveryEntry()
        {
            Directory.CreateDirectory("dir/430000210/430000300");
            Directory.CreateDirectory("dir/430000300");
            // The PPK is a zip, and the ZipArchive must be disposed before ToArray so that its
            // central directory is written.
            var ppk = new MemoryStream();
            using (var zip = new ZipArchive(ppk, ZipArchiveMode.Create, true))
                zip.CreateEntry("inner/a.ndfbin");
            MakeArchive("dir/430000210/ZZ_Win.dat", ("pc/one.ndfbin", "1"), ("pc/two.ndfbin", "2"), ("pc/sup.ppk", ppk.ToArray()), ("pc/bad.ppk", "no archive"));
            MakeArchive("dir/430000210/ndf_win.dat", ("pc/three.ndfbin", "3"));
            // other.dat is never indexed, so pc/ignored.ndfbin must be absent from the result.
            MakeArchive("dir/430000210/other.dat", ("pc/ignored.ndfbin", "4"));
            // one.ndfbin and two.ndfbin appear again under folders named 430000300, and the index
            // credits those copies.
            MakeArchive("dir/430000210/430000300/ZZ_1.dat", ("pc/one.ndfbin", "newer"));
            MakeArchive("dir/430000300/ZZ_2.dat", ("pc/two.ndfbin", "newer"), ("pc/four.ndfbin", "5"));

            string output = Patcher("index", "dir");

            // An unreadable PPK gets a warning, yet it stays listed as an entry itself.
            Assert.Contains("Unable to read PPK file bad.ppk in 430000210\\ZZ_Win.dat", output);
            // Entries inside sup.ppk join their names to the PPK's with a colon in both columns;
            // the lines are sorted because the index order is not checked.
            Assert.Equal(new[]
            {
                "pc/one.ndfbin,430000210\\430000300\\ZZ_1.dat",
                "pc/two.ndfbin,430000300\\ZZ_2.dat",
                "pc/sup.ppk,430000210\\ZZ_Win.dat",
                "pc/sup.ppk:inner/a.ndfbin,430000210\\ZZ_Win.dat:sup.ppk",
                "pc/bad.ppk,430000210\\ZZ_Win.dat",
                "pc/three.ndfbin,430000210\\ndf_win.dat",
                "pc/four.ndfbin,430000300\\ZZ_2.dat",
            }.OrderBy(l => l), File.ReadAllLines("index.csv").OrderBy(l => l));
        }
    }
}
