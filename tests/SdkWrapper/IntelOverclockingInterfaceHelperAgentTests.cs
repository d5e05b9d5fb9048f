using System;
using System.Reflection;
using Intel.Overclocking.SDK.Monitoring;
using Intel.Overclocking.SDK.ServiceInfo;
using Intel.Overclocking.SDK.Tuning;
using Xunit;

namespace Program.Tests.SdkWrapper
{
    public class IntelOverclockingInterfaceHelperAgentTests
    {
        [Fact]
        public void HoldsTheSdkLibrariesAndTheMemoryFrequencyRange()
        {
            Type agentType = Assembly.Load("Program").GetType("SdkWrapperLibrary.IntelOverclockingInterfaceHelperAgent", true);
            object agent = Activator.CreateInstance(agentType, true);

            Assert.Same(MonitoringLibrary.Instance, agentType.GetField("MonitoringLib").GetValue(agent));
            Assert.Same(TuningLibrary.Instance, agentType.GetField("TuningLib").GetValue(agent));
            Assert.Same(ServiceInfoLibrary.Instance, agentType.GetField("SystemInfoLib").GetValue(agent));
            Assert.Equal(2700u, agentType.GetField("dwMinMemFre").GetValue(agent));
            Assert.Equal(3200u, agentType.GetField("dwMaxMemFre").GetValue(agent));
        }
    }
}
