using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading;
using Evritra.Vantage.SystemUpdateAddin;
using Evritra.Vantage.SystemUpdateAddin.Entry;
using Newtonsoft.Json.Linq;
using Program.Tests.Engine;
using Program.Tests.SystemUpdate;
using Tvsu.Beans;
using Xunit;

namespace Program.Tests.SystemUpdateSchedule
{
    /// <summary>
    /// The add-in's pop-ups: SUMessageBox.exe beside Program.dll, started with the request as JSON when its signature is
    /// trusted, its exit code the user's answer. SUMessageBox is WPF, which does not run here: in its place beside the
    /// tests' Program.dll is a signed program that keeps the request and exits with the code of the answer the test gives.
    /// (Win32DialogResult is both in Program.dll and SUMessageBox.exe, so the answers are compared by their values.)
    /// </summary>
    [Collection("SystemUpdate")]
    public class DialogTests : IDisposable
    {
        readonly string folder = ProgramStart.NewFolder();
        static readonly string Installed = Path.GetDirectoryName(typeof(AddinEntry).Assembly.Location);
        readonly string dialog = Path.Combine(Installed, "SUMessageBox.exe");
        readonly AuthenticodeSigner signer = new AuthenticodeSigner();
        readonly SystemUpdateAgent agent = new SystemUpdateAgent();
        readonly CultureInfo culture = Thread.CurrentThread.CurrentUICulture;

        public DialogTests()
        {
            AuthenticodeSigner.Compile(dialog, "System.IO.File.WriteAllText(@\"" + folder + "/request.json\", args[0]); " +
                "return int.Parse(System.IO.File.ReadAllText(@\"" + folder + "/answer\"));");
            signer.Sign(dialog);
            // the user's language (the process's here) and the engine's English strings, which the buttons are named by
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            string strings = Path.Combine(Installed, "resources", "translated", "en", "strings");
            Directory.CreateDirectory(strings);
            File.WriteAllText(Path.Combine(strings, "TranslatedResources.rpo"), "AU_INSTALL_NOW_TEXT=Install now\nCANCEL_TEXT=Cancel\n" +
                "later_text=Later\nREBOOT_NOW_TEXT=Restart now\nreboot_message=Updates are ready.\n");
        }

        /// <summary>The user answers with the button of that exit code.</summary>
        void Answer(int exitCode) => File.WriteAllText(Path.Combine(folder, "answer"), exitCode.ToString());

        /// <summary>The request the dialog was started with.</summary>
        JObject Request() => JObject.Parse(File.ReadAllText(Path.Combine(folder, "request.json")));

        [Fact]
        public void TheConfirmDialogAsksAboutTheUpdatesAndItsExitCodeIsTheAnswer()
        {
            Update update = SystemUpdateFixture.Package("sutst02w", "Critical");
            var updates = new Dictionary<string, Update> { [update.Id] = update };

            Answer(-8);
            Assert.Equal(-8, (int)agent.IsContinueAfterPopNotifyMessageBox(new[] { update.Id }, updates, appName: "Evritra Vantage", supportLater: true));
            JObject request = Request();
            Assert.Equal(new[] { "Evritra Vantage", "Install now", "Cancel", "Later" },
                new[] { "title", "primaryButton", "secondaryButton", "thirdButton" }.Select(b => (string)request[b]));
            Assert.StartsWith("Updates are ready.", (string)request["message"]);

            Answer(-4);
            Assert.Equal(-4, (int)agent.IsContinueAfterPopNotifyMessageBox(new[] { update.Id }, updates, appName: "Evritra Vantage"));
            Assert.Equal(new[] { "Install now", "Cancel", "" }, new[] { "primaryButton", "secondaryButton", "thirdButton" }.Select(b => (string)Request()[b]));

            Answer(3); // a code the dialog does not give: no answer (UnExpected), and the service's process goes on
            Assert.Equal(-6, (int)agent.IsContinueAfterPopNotifyMessageBox(new[] { update.Id }, updates, appName: "Evritra Vantage"));
        }

        [Fact]
        public void TheRebootDialogRestartsOnlyOnItsPrimaryButton()
        {
            Answer(-4);
            Assert.True(agent.IsContinueToRebootSystem(5, "Evritra Vantage"));
            Assert.Equal(new[] { "Evritra Vantage", "Restart now", "False" }, new[] { "title", "primaryButton", "isCloseBtnVisible" }.Select(b => (string)Request()[b]));

            Answer(-3); // closed
            Assert.False(agent.IsContinueToRebootSystem(5, "Evritra Vantage"));
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentUICulture = culture;
            signer.Dispose();
            File.Delete(dialog);
            Directory.Delete(Path.Combine(Installed, "resources"), true);
            Directory.Delete(folder, true);
        }
    }
}
