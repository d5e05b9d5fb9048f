using System;
using System.IO;
using System.Reflection;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The programs and settings under test are process-wide (working folder, environment, registry).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestFramework("Program.Tests.ShadowCopiedWin32", "Program.Tests")]

namespace Program.Tests
{
    /// <summary>Runs a program of the solution from its own Main, in a working folder of the test's.</summary>
    static class ProgramStart
    {
        public static object Run(string assemblyName, string workingFolder, params string[] args)
        {
            MethodInfo main = Assembly.Load(assemblyName).EntryPoint;
            string before = Environment.CurrentDirectory;
            Environment.CurrentDirectory = workingFolder;
            try
            {
                return main.Invoke(null, main.GetParameters().Length == 0 ? null : new object[] { args });
            }
            finally
            {
                Environment.CurrentDirectory = before;
            }
        }

        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "ProgramTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// The tests' framework, which first puts the Win32 stand-in (libwin32.so) beside the shadow copies of the assemblies
    /// whose imports it does: Mono looks for a native library beside the assembly that imports it, and a type whose
    /// initializer failed for its lack (Vanara's Kernel32) stays failed for the whole run.
    /// </summary>
    public sealed class ShadowCopiedWin32 : XunitTestFramework
    {
        public ShadowCopiedWin32(IMessageSink sink) : base(sink)
        {
            foreach (Assembly importer in new[] { typeof(Evritra.Vantage.CoreAddin.Entry.AddinEntry).Assembly, typeof(Vanara.PInvoke.Kernel32).Assembly,
                typeof(SharpDX.DXGI.Factory1).Assembly })
            {
                string running = Path.Combine(Path.GetDirectoryName(importer.Location), "libwin32.so");
                string shipped = Path.Combine(Path.GetDirectoryName(new Uri(importer.CodeBase).LocalPath), "libwin32.so");
                if (running != shipped && File.Exists(shipped))
                    File.Copy(shipped, running, true);
            }
        }
    }
}
