using System;
using Program.Tests.Engine;
using Tvsu.Engine.Task;
using Xunit;

namespace Program.Tests.Scan
{
    public class SystemPropertiesTests
    {
        /// <summary>A task run in the engine's own domain.</summary>
        public class TaskEngine : MarshalByRefObject
        {
            /// <summary>A task's progress before its first process, and its updates when cancelled before that.</summary>
            public string CancelBeforeTheFirstProcess()
            {
                HelloTask task = new HelloTask();
                int progress = task.Progress.Progress;
                task.Cancel();
                task.StartExecution();
                return progress + " " + task.Response.Count;
            }
        }

        [Fact]
        public void GetSystemPropertiesRunsTheHelloTaskOnTheMachinesTestProperties()
        {
            using (new ScanMachine())
            using (var engine = new EngineDomain<ScanEngine>())
            {
                Assert.Equal(new[] { "20XWCTO1WW", "Windows 10", "EN" }, engine.Engine.GetSystemProperties());
            }
        }

        [Fact]
        public void ASelectionServerOutsideTheDomainsIsRefused()
        {
            using (new ScanMachine("<add key=\"SelectionServer\" value=\"https://catalog.example.org/\"/><add key=\"Domain\" value=\".evritra.com\"/>"))
            using (var engine = new EngineDomain<ScanEngine>())
            {
                Assert.StartsWith("HelpCenterInvalidServerException", Assert.Throws<InvalidOperationException>(() => engine.Engine.GetSystemProperties()).Message);
            }
        }

        [Fact]
        public void ATaskCancelledBeforeItsFirstProcessHasNoProgressAndNoUpdates()
        {
            using (var engine = new EngineDomain<TaskEngine>())
            {
                Assert.Equal("0 0", engine.Engine.CancelBeforeTheFirstProcess());
            }
        }
    }
}
