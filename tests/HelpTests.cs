/*
 * Checks the patcher's help and version actions: the list of actions, one action's usage, an
 * unknown action name, and a version line that names both the patcher and the moddingSuite
 * library.
 */
using System.Linq;
using Xunit;

namespace WGTests
{
    public class HelpTests : TestBase
    {
        [Fact]
        public void HelpListsActionsAndVersionNamesBothAssemblies()
        {
            // All action names share the one line that begins with two spaces; they are sorted
            // here so that their printed order does not matter.
            string actions = Patcher("help").Split('\n').Single(l => l.StartsWith("  "));
            Assert.Equal(new[] { "apply", "diff", "dump", "help", "index", "patch", "usage", "version" },
                         actions.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).OrderBy(a => a));

            Assert.Contains("dump file.dat [path\\to\\file.ndfbin [TClass]]", Patcher("help", "dump"));
            Assert.Contains("Unknown action nosuch", Patcher("help", "nosuch"));

            string version = Patcher("version");
            Assert.Contains("WGPatcher version 2.4", version);
            Assert.Contains("Uses moddingSuite version", version);
        }
    }
}
