using System;
using System.IO;
using Tvsu.Beans;
using Tvsu.GenericPackageInstaller;
using Xunit;

namespace Program.Tests.Engine
{
    public class InstallTests
    {
        /// <summary>The installer records its arguments in its working folder and exits with the code its first one names.</summary>
        const string Installer = "System.IO.File.WriteAllText(\"installed.txt\", string.Join(\" \", args)); return int.Parse(args[0]);";

        public class Engine : MarshalByRefObject
        {
            /// <summary>Installs the package of the folder as PackageInstallerProcess does: from its folder, by the factory's installer.</summary>
            public int[] Install(string folder, string installAttributes, string cmdline)
            {
                Update update = TestPackage.Load(folder, "tst1inst", "Test package", "NONE",
                    "<Install type=\"CMD\" default=\"EN\" " + installAttributes + "><Cmdline id=\"EN\">" + cmdline + "</Cmdline></Install>");
                string before = Environment.CurrentDirectory;
                Environment.CurrentDirectory = folder;
                try
                {
                    int returnCode = 0;
                    bool installed = GenericPackageInstallerFactory.GetInstaller(update).InstallUpdate(ref returnCode);
                    return new[] { installed ? 1 : 0, returnCode, Tvsu.Environment.EnvironmentManager.UpdatesSignatureFailed.Contains("tst1inst") ? 1 : 0 };
                }
                finally
                {
                    Environment.CurrentDirectory = before;
                }
            }
        }

        static int[] Install(string folder, string installAttributes, string cmdline)
        {
            using (var engine = new EngineDomain<Engine>())
            {
                return engine.Engine.Install(folder, installAttributes, cmdline);
            }
        }

        [Fact]
        public void RunsTheSignedInstallerAndMapsItsReturnCodeByTheSuccessCodes()
        {
            string folder = ProgramStart.NewFolder();
            using (var signer = new AuthenticodeSigner())
            {
                AuthenticodeSigner.Compile(Path.Combine(folder, "setup.exe"), Installer);
                signer.Sign(Path.Combine(folder, "setup.exe"));

                int[] succeeded = Install(folder, "rc=\"0 3\"", @"%PACKAGEPATH%\setup.exe 3 -s");
                int[] failed = Install(folder, "rc=\"0 3\"", @"%PACKAGEPATH%\setup.exe 5 -s");

                Assert.Equal(new[] { 1, 3, 0 }, succeeded);
                Assert.Equal(new[] { 0, 5, 0 }, failed);
                Assert.Equal("5 -s", File.ReadAllText(Path.Combine(folder, "installed.txt")).Trim());
            }
        }

        [Fact]
        public void RefusesAnUnsignedInstaller()
        {
            string folder = ProgramStart.NewFolder();
            AuthenticodeSigner.Compile(Path.Combine(folder, "setup.exe"), Installer);

            int[] result = Install(folder, "rc=\"0\"", @"%PACKAGEPATH%\setup.exe 0");

            Assert.Equal(new[] { 0, 1000, 1 }, result);
            Assert.False(File.Exists(Path.Combine(folder, "installed.txt")));
        }

        [Fact]
        public void FailureCodesFailAReturnCodeHoldingTheirBits()
        {
            string folder = ProgramStart.NewFolder();
            using (var signer = new AuthenticodeSigner())
            {
                AuthenticodeSigner.Compile(Path.Combine(folder, "setup.exe"), Installer);
                signer.Sign(Path.Combine(folder, "setup.exe"));

                int[] clear = Install(folder, "returnType=\"CAPTURE\" rcFailure=\"0x4\"", @"%PACKAGEPATH%\setup.exe 3");
                int[] failing = Install(folder, "returnType=\"CAPTURE\" rcFailure=\"0x4\"", @"%PACKAGEPATH%\setup.exe 6");

                Assert.Equal(new[] { 1, 3, 0 }, clear);
                Assert.Equal(new[] { 0, 6, 0 }, failing);
            }
        }
    }
}
