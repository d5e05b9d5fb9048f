using System;
using System.IO;
using Microsoft.Win32;
using Tvsu.Gur;
using Xunit;

namespace Program.Tests.Engine
{
    public class PathExpanderTests
    {
        const string SystemEnvironmentKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

        public class Engine : MarshalByRefObject
        {
            public string[] Expand(string packageFolder, params string[] paths)
            {
                string before = Environment.CurrentDirectory;
                Environment.CurrentDirectory = packageFolder;
                try
                {
                    return Array.ConvertAll(paths, path => PathExpander.getExpandedPath(path, true));
                }
                finally
                {
                    Environment.CurrentDirectory = before;
                }
            }
        }

        [Fact]
        public void ExpandsThePackagePathAndTheProcesssAndTheSystemsVariables()
        {
            string folder = ProgramStart.NewFolder();
            Environment.SetEnvironmentVariable("ENGINETEST_TOOLS", "/opt/tools");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SystemEnvironmentKey))
            {
                key.SetValue("ENGINETEST_DATA", "/srv/data");
                key.Flush();
            }
            try
            {
                using (var engine = new EngineDomain<Engine>())
                {
                    string[] expanded = engine.Engine.Expand(folder,
                        @"%PACKAGEPATH%\setup.exe -s", @"%ENGINETEST_TOOLS%\bin\tool.exe", @"%ENGINETEST_DATA%\logs", @"setup.exe /log=%PACKAGEPATH%\install.log -s");

                    // each folder as kernel32's GetShortPathName gives it (this machine keeps no 8.3 names: as it is), so a
                    // path after the command is not quoted (only when 8.3 names are disabled, NtfsDisable8dot3NameCreation)
                    Assert.Equal(new[] { folder + "/setup.exe -s", "/opt/tools/bin/tool.exe", "/srv/data/logs", "setup.exe /log=" + folder + "/install.log -s" }, expanded);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("ENGINETEST_TOOLS", null);
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SystemEnvironmentKey, true))
                {
                    key.DeleteValue("ENGINETEST_DATA", false);
                }
            }
        }
    }
}
