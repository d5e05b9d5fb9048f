using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.CoreAddin
{
    [Collection("CoreAddin")]
    public class RegistryTests
    {
        const string Contract = "SystemUtilities.Registry-Get-KeyChildren";
        const string TestKey = @"SOFTWARE\Evritra\CoreAddinTests";
        readonly CoreAddinFixture _core;

        public RegistryTests(CoreAddinFixture core) => _core = core;

        [Fact]
        public void GetKeyChildrenListsTheValuesOfTheKeyAndOfEveryKeyBelowIt()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TestKey + @"\inner"))
                key.SetValue("Depth", "2");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TestKey))
                key.SetValue("Depth", "1");
            try
            {
                var keys = JObject.Parse(_core.Send(Contract, "Get-KeyChildren", "{\"keyList\":[{\"location\":\"HKCU\\\\" +
                    TestKey.Replace(@"\", @"\\") + "\"}]}").Payload)["keyList"];

                Assert.Equal(new[] { "1", "2" }, keys.Select(k => (string)k["keyChildren"].Single(c => (string)c["name"] == "Depth")["value"]));
                Assert.EndsWith(@"\inner", (string)keys[1]["location"]);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
            }
        }

        [Fact]
        public void SetKeyChildrenWritesUnderItsWhiteListOnly()
        {
            const string outside = @"SOFTWARE\CoreAddinTestsOutside";
            string payload = "{\"keyList\":[" +
                "{\"location\":\"HKCU\\\\SOFTWARE\\\\Evritra\\\\CoreAddinTests\",\"keyChildren\":[{\"name\":\"Color\",\"type\":0,\"value\":\"blue\"},{\"name\":\"Size\",\"type\":1,\"value\":\"3\"}]}," +
                "{\"location\":\"HKCU\\\\SOFTWARE\\\\CoreAddinTestsOutside\",\"keyChildren\":[{\"name\":\"Color\",\"type\":0,\"value\":\"red\"}]}]}";
            try
            {
                Assert.Equal(0, _core.Send(Contract, "Set-KeyChildren", payload).ErrorCode);

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(TestKey))
                {
                    Assert.Equal("blue", key.GetValue("Color"));
                    Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("Size"));
                    Assert.Equal(3, key.GetValue("Size"));
                }
                Assert.Null(Registry.CurrentUser.OpenSubKey(outside));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
                Registry.CurrentUser.DeleteSubKeyTree(outside, false);
            }
        }

        [Fact]
        public void ChangeOfASubscribedValueIsFiredToTheHostUntilUnsubscribed()
        {
            const string contract = "Evritra.Vantage.RegistryEvent";
            const string payload = "{\"Keys\":[{\"KeyPath\":\"HKLM\\\\SOFTWARE\\\\Evritra\\\\CoreAddinTests\",\"ValueName\":\"State\"}]}";
            Registry.LocalMachine.CreateSubKey(TestKey).Dispose();
            try
            {
                var changed = CoreAddinFixture.EventsFiredBy(() =>
                {
                    Assert.Equal(0, _core.Send(contract, "SubscribeRegChange", payload).ErrorCode);
                    Thread.Sleep(500); // the monitor thread reads the value, then watches the key: a write in between is not seen
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(TestKey, true))
                        key.SetValue("State", "1");
                }, "RegistryChange");
                var unsubscribed = CoreAddinFixture.EventsFiredBy(() =>
                {
                    Assert.Equal(0, _core.Send(contract, "UnSubscribeRegChange", payload).ErrorCode);
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(TestKey, true))
                        key.SetValue("State", "2");
                    Thread.Sleep(2000);
                });

                var args = JsonConvert.DeserializeObject<RegistryChangeEventArgs>(changed.Single(e => e.Name == "RegistryChange").EventArgs);
                Assert.Equal(@"HKEY_LOCAL_MACHINE\SOFTWARE\EVRITRA\COREADDINTESTS", args.KeyPath);
                Assert.Null(args.OldValue);
                Assert.Equal("1", args.NewValue);
                Assert.DoesNotContain(unsubscribed, e => e.Name == "RegistryChange");
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(TestKey, false);
            }
        }

        [Fact]
        public void AChangeIsFiredWhileMoreKeysAreSubscribedThanOneWaitTakes()
        {
            const string contract = "Evritra.Vantage.RegistryEvent";
            string payload = "{\"Keys\":[" + string.Join(",", Enumerable.Range(0, 70).Select(i =>
                "{\"KeyPath\":\"HKLM\\\\SOFTWARE\\\\Evritra\\\\CoreAddinTests\\\\" + i + "\",\"ValueName\":\"State\"}")) + "]}";
            for (int i = 0; i < 70; i++)
                Registry.LocalMachine.CreateSubKey(TestKey + @"\" + i).Dispose();
            try
            {
                var changed = CoreAddinFixture.EventsFiredBy(() =>
                {
                    Assert.Equal(0, _core.Send(contract, "SubscribeRegChange", payload).ErrorCode);
                    Thread.Sleep(1000);
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(TestKey + @"\69", true))
                        key.SetValue("State", "1");
                }, "RegistryChange");
                _core.Send(contract, "UnSubscribeRegChange", payload);

                var args = JsonConvert.DeserializeObject<RegistryChangeEventArgs>(changed.Single(e => e.Name == "RegistryChange").EventArgs);
                Assert.Equal(@"HKEY_LOCAL_MACHINE\SOFTWARE\EVRITRA\COREADDINTESTS\69", args.KeyPath);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(TestKey, false);
            }
        }
    }
}
