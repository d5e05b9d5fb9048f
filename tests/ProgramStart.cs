using System;
using System.IO;
using System.Reflection;
using Xunit;

// The programs and settings under test are process-wide (working folder, environment, registry).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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
}
