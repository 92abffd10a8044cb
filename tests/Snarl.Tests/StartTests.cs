/*
 * Checks that a full startup happened: the debug log records completion, the program reports it is
 * running, the main window's first control shows the quit hint, the admin page answers, and the
 * OSD log holds the welcome notification.
 */
using System.IO;
using Snarl50;
using Xunit;

namespace Snarl.Tests
{
    [Collection("snarl")]
    public class StartTests
    {
        private readonly SnarlFixture _snarl;

        public StartTests(SnarlFixture snarl) { _snarl = snarl; }

        [Fact]
        public void StartsTheWholeProgram()
        {
            Assert.Contains("main startup completed", File.ReadAllText("snarl_5_debug.log"));
            Assert.True(SnarlGlobals.IsRunning);
            Assert.Contains("Close this window to quit Snarl", SnarlGlobals.form.Controls[0].Text);
            Assert.Contains("<title>Snarl Admin</title>", _snarl.Get("/"));
            Assert.Contains("title=Welcome to Snarl!", _snarl.ReadOsdLog());
        }
    }
}
