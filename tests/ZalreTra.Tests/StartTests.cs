/*
 * Covers start-up and Settings: the user that the program's own first run showed, the error box
 * and defaults that unreadable settings give, and how GoogleClientIdActual chooses between the own
 * client ID and the default one. ProgramFixture runs the program once for the whole collection and
 * records ShownUser.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;
using ZalreTra.Utils;

namespace ZalreTra.Tests
{
    [Collection("Program")]
    public class StartTests
    {
        private readonly ProgramFixture _program;

        public StartTests(ProgramFixture program)
        {
            _program = program;
        }

        [Fact]
        public void StartShowsTheUserOfSettings()
        {
            Assert.Equal("alice@example.com", _program.ShownUser);
        }

        [Fact]
        public void BrokenSettingsShowAnErrorThenDefaults()
        {
            Ui.NewConfigHome(null);
            // Writes truncated XML to the settings path inside the new config folder.
            File.WriteAllText(Settings.GetFilePath(), "<Settings><GoogleUser>");
            Settings settings = null;

            // GetSettings shows the error in a message box and still returns a Settings object.
            var text = Ui.AnswerBox(() => settings = Settings.GetSettings());

            Assert.StartsWith("Can't create XmlSerializer object", text);
            Assert.Null(settings.GoogleUser);
            // Defaults: no user, and the default OAuth client is used.
            Assert.True(settings.GoogleOAuthUseDefault);
        }

        [Fact]
        public void GoogleClientIdActualFallsBackToTheDefault()
        {
            const string defaultId = "YOUR_CLIENT_ID.apps.googleusercontent.com";
            // While GoogleOAuthUseDefault is true, as it is by default, the own ID is ignored. A
            // whitespace-only own ID also falls back to the default.
            Assert.Equal(defaultId, new Settings { GoogleClientId = "own" }.GoogleClientIdActual);
            Assert.Equal(defaultId, new Settings { GoogleOAuthUseDefault = false, GoogleClientId = " " }.GoogleClientIdActual);
            Assert.Equal("own", new Settings { GoogleOAuthUseDefault = false, GoogleClientId = "own" }.GoogleClientIdActual);
        }
    }
}
