using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.CSharp;

namespace Program.Tests.Engine
{
    /// <summary>
    /// A publisher of installers: a self-signed certificate made with Mono's makecert, in the current user's
    /// TrustedPublisher store (where the signature check looks) for the test's duration; Sign gives a program an
    /// Authenticode signature with Mono's signcode.
    /// </summary>
    sealed class AuthenticodeSigner : IDisposable
    {
        readonly string folder = ProgramStart.NewFolder();
        readonly X509Certificate2 certificate;

        public AuthenticodeSigner()
        {
            Run("makecert", "-r -n \"CN=Program.Tests installers\" -sv publisher.pvk publisher.cer");
            Run("cert2spc", "publisher.cer publisher.spc");
            certificate = new X509Certificate2(Path.Combine(folder, "publisher.cer"));
            using (var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }
        }

        /// <summary>A console program of the given Main body (C#), compiled to path.</summary>
        public static void Compile(string path, string main)
        {
            var parameters = new CompilerParameters { GenerateExecutable = true, OutputAssembly = path };
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "class Setup { static int Main(string[] args) { " + main + " } }");
            if (results.Errors.HasErrors)
                throw new InvalidOperationException(results.Errors[0].ToString());
        }

        public void Sign(string path)
        {
            Run("signcode", "-spc publisher.spc -v publisher.pvk -a sha256 \"" + path + "\"");
        }

        void Run(string tool, string arguments)
        {
            var start = new ProcessStartInfo(tool, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(tool + " " + arguments + " failed");
            }
        }

        public void Dispose()
        {
            using (var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(certificate);
            }
        }
    }
}
