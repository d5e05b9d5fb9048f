using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Evritra.Vantage.CoreAddin.ContractHandlers.OOBEContract;
using Evritra.Vantage.CoreAddin.CustomEvents.BleAdsChangeEvent.FSM;
using Evritra.Vantage.CoreAddin.Entry;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Microsoft.Win32;
using Xunit;

namespace Program.Tests.CoreAddin
{
    [Collection("CoreAddin")]
    public class HostCallbackTests
    {
        readonly CoreAddinFixture _core;

        public HostCallbackTests(CoreAddinFixture core) => _core = core;

        static string OobeValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CoreAddinFixture.OobeKey))
                return key?.GetValue(name) as string;
        }

        [Fact]
        public void SessionLogonCountsTheOobeTimeAgainAndTellsTheAddin()
        {
            // the counter the OOBE agent starts when it loads has written its settings and stopped (count at its end)
            _core.Send("VantageService.OOBE", "Calc-QuietPeriod");
            var counter = (Thread)typeof(OOBETimeCountAgent).GetField("_countingThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(counter.Join(10000));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CoreAddinFixture.OobeKey, true))
                key.DeleteValue("QuietPeriodMinutes");
            int raised = 0;
            EventHandler told = (sender, e) => raised++;
            AddinEntry.SessionLogonUnlockEvent += told;
            try
            {
                _core.Addin.OnSessionChange(new SessionChangeEventArgs { Trigger = SessionChangeTrigger.SessionLogon });
                for (int i = 0; i < 50 && OobeValue("QuietPeriodMinutes") == null; i++)
                    Thread.Sleep(100);
            }
            finally
            {
                AddinEntry.SessionLogonUnlockEvent -= told;
            }

            Assert.Equal("60", OobeValue("QuietPeriodMinutes"));
            Assert.Equal(1, raised);
        }

        [Fact]
        public void PowerEventsAreFiredToTheHost()
        {
            Exception statusRead = null;
            var events = CoreAddinFixture.EventsFiredBy(() =>
            {
                _core.Addin.OnPowerEvent(new PowerEventArgs { Trigger = PowerTrigger.ApmResumeCritical });
                statusRead = Record.Exception(() => _core.Addin.OnPowerEvent(new PowerEventArgs { Trigger = PowerTrigger.ApmPowerStatusChange }));
            });

            Assert.Equal("{\"Trigger\":6}", events.Single(e => e.Name == "SystemResumeEvent").EventArgs);
            Assert.Contains(events, e => e.Name == "PowerStatusChangeEvent");
            Assert.Null(statusRead);
            // the BLE state machine follows this machine's AC line: on AC unless one of its batteries discharges
            object power = typeof(BleAdsFsm).GetField("_powerFsm", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(CoreAddinFixture.Discharging ? "DC" : "AC", power.GetType().GetProperty("State").GetValue(power).ToString());
        }
    }
}
