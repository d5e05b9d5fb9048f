using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvsu.Util;
using Xunit;

namespace Program.Tests.Engine
{
    public class NotificationTests
    {
        /// <summary>The engine's install folder (Program.dll's) and its NLS strings, resources/translated/&lt;locale&gt;/strings/TranslatedResources.rpo</summary>
        static readonly string InstallFolder = Path.GetDirectoryName(new Uri(typeof(EnvironmentManager).Assembly.CodeBase).LocalPath);
        static readonly string Translated = Path.Combine(InstallFolder, "resources", "translated");

        public class Engine : MarshalByRefObject
        {
            /// <summary>The texts of the reboot notice for one reboot package, and the "later" button's, in the user's language.</summary>
            public string[] Texts(string folder, string language)
            {
                CultureInfo before = Thread.CurrentThread.CurrentUICulture;
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
                try
                {
                    Update update = TestPackage.Load(folder, "tst1note", "Dock firmware", "ForceWarn", "");
                    var (message, rebootChoice, rebootPackage) = NotificationManager.GetUpdateMessage(new[] { "tst1note" },
                        new Dictionary<string, Update> { { "tst1note", update } }, true, false, 30, 3, 2, false);
                    return new[] { message, rebootChoice, rebootPackage.ToString(), NotificationManager.GetStringFromNLSRepository("later_text") };
                }
                finally
                {
                    Thread.CurrentThread.CurrentUICulture = before;
                }
            }
        }

        static void WriteStrings(string locale, string strings)
        {
            Directory.CreateDirectory(Path.Combine(Translated, locale, "strings"));
            File.WriteAllText(Path.Combine(Translated, locale, "strings", "TranslatedResources.rpo"), strings);
        }

        static string[] Texts(string language)
        {
            WriteStrings("en", "# English\nreboot_message=Updates are ready.\nreboot_warning_later_time=Later defers by {0} minutes.\n"
                + "reboot_warning_defer_limit={0} deferrals allowed.\nreboot_warning_defer_attempts={0} left.\nlater_text=Later\n");
            WriteStrings("de", "reboot_message=Updates sind bereit.\nreboot_warning_later_time=Später verschiebt um {0} Minuten.\n"
                + "reboot_warning_defer_limit={0} Aufschübe erlaubt.\nreboot_warning_defer_attempts=Noch {0}.\nlater_text=Später\n");
            try
            {
                using (var engine = new EngineDomain<Engine>())
                {
                    return engine.Engine.Texts(ProgramStart.NewFolder(), language);
                }
            }
            finally
            {
                Directory.Delete(Path.Combine(InstallFolder, "resources"), true);
            }
        }

        [Fact]
        public void TheRebootNoticeComesFromTheStringsOfTheUsersLanguage()
        {
            Assert.Equal(new[] { "Updates sind bereit.\n\n• Dock firmware", "Später verschiebt um 30 Minuten. 3 Aufschübe erlaubt. Noch 2.", "True", "Später" },
                Texts("de-DE"));
        }

        [Fact]
        public void ALanguageWithoutStringsTakesTheEnglishOnes()
        {
            Assert.Equal(new[] { "Updates are ready.\n\n• Dock firmware", "Later defers by 30 minutes. 3 deferrals allowed. 2 left.", "True", "Later" },
                Texts("fr-FR"));
        }
    }
}
