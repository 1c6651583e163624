/*
 * Checks how Config.Load reads defaultmatch elements. Each test writes its own config.xml into the
 * working directory, loads it and then asks Config.GetMatchProperties for the match properties of
 * each ndf and table pair. Warnings are checked in the output text that the TestBase Run helper
 * returns.
 */
using System.IO;
using WGPatcher;
using Xunit;

namespace WGTests
{
    /// <summary>
    /// Config keeps what it loaded for the whole process, so each test names its own ndf paths.
    /// </summary>
    public class ConfigTests : TestBase
    {
        /// <summary>
        /// Wraps the given elements in a defaultmatches element, asserts that Load succeeds and
        /// returns the output captured during the load.
        /// </summary>
        private static string Load(string defaultMatches)
        {
            File.WriteAllText("config.xml", "<config><defaultmatches>" + defaultMatches + "</defaultmatches></config>");
            return Run(_ => Assert.True(Config.Load()));
        }

        [Fact]
        public void LastSetWinsAndAnEmptySetKeepsTheDefault()
        {
            string output = Load(@"
<defaultmatch ndf='rules.ndfbin' table='TA'><matchcondition property='X'/></defaultmatch>
<defaultmatch ndf='rules.ndfbin' table='TA'><matchcondition property='Y'/><matchcondition property='Z'/></defaultmatch>
<defaultmatch ndf='rules.ndfbin' table='TB'><matchcondition property='X'/></defaultmatch>
<defaultmatch ndf='rules.ndfbin' table='TB'/>
<defaultmatch ndf='rules.ndfbin' table='TC'/>");

            // TA is given twice, so the second set (Y, Z) replaces X and a multiple-sets warning
            // is printed.
            Assert.Equal(new[] { "Y", "Z" }, Config.GetMatchProperties("rules.ndfbin", "TA"));
            // TB's later set is empty, so it is ignored with a warning and the earlier X stays.
            Assert.Equal(new[] { "X" }, Config.GetMatchProperties("rules.ndfbin", "TB"));
            // TC's only set is empty, so it falls back to the __order default.
            Assert.Equal(new[] { "__order" }, Config.GetMatchProperties("rules.ndfbin", "TC"));
            Assert.Contains("WARNING: Multiple sets of default match conditions specified for rules.ndfbin:TA", output);
            Assert.Contains("WARNING: config.xml default match conditions for TC include no properties", output);
        }

        [Fact]
        public void IncompleteElementsAreSkipped()
        {
            string output = Load(@"
<defaultmatch ndf='skip.ndfbin'><matchcondition property='X'/></defaultmatch>
<defaultmatch table='TA'><matchcondition property='X'/></defaultmatch>
<defaultmatch ndf='skip.ndfbin' table='TB'><matchcondition/><matchcondition property=' '/><matchcondition property='Y'/></defaultmatch>");

            // The element without ndf and the element without table are both skipped, so TA has no
            // set and gets __order.
            Assert.Equal(new[] { "__order" }, Config.GetMatchProperties("skip.ndfbin", "TA"));
            // A condition with no property or only a blank one is dropped with a warning, which
            // leaves Y.
            Assert.Equal(new[] { "Y" }, Config.GetMatchProperties("skip.ndfbin", "TB"));
            // Splitting on a phrase gives one more piece than it has occurrences, so subtracting
            // one counts the warnings.
            Assert.Equal(2, output.Split("incomplete defaultmatch element").Length - 1);
            Assert.Equal(2, output.Split("include an element with no property").Length - 1);
        }

        [Fact]
        public void LoadFailsWithoutDefaultMatches()
        {
            // Without a defaultmatches element, Load reports failure instead of using defaults.
            File.WriteAllText("config.xml", "<config/>");
            Assert.False(Config.Load());
        }
    }
}
