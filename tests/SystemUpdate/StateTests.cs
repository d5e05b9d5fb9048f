using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Tvsu.Beans;
using Tvsu.Engine;
using Xunit;

namespace Program.Tests.SystemUpdate
{
    /// <summary>
    /// The commands that answer from what the add-in and the engine keep: the update history, the ignored updates,
    /// the last check's critical updates and the group policy.
    /// </summary>
    [Collection("SystemUpdate")]
    public class StateTests
    {
        const string CommercialPolicy = @"Software\Policies\Evritra\Commercial Vantage";

        readonly SystemUpdateFixture _su;

        public StateTests(SystemUpdateFixture su) => _su = su;

        static Dictionary<string, string> Attributes(JToken historyItem) =>
            historyItem["item"].ToDictionary(a => (string)a["name"], a => (string)a["value"]);

        static JToken HistoryItem(JObject history, string packageId) =>
            history["updateHistoryList"].FirstOrDefault(item => Attributes(item)["PackageID"] == packageId);

        [Fact]
        public void InsertedHistoryItemsAreInTheHistoryUntilDeleted()
        {
            Update update = SystemUpdateFixture.Package("sutst01w", "Recommended");
            var offered = new Dictionary<string, Update>();
            var descriptors = new Dictionary<Update, string>();
            PluginDataBase.Instance.GetPluginDataBase(ref offered, ref descriptors);
            var before = new Dictionary<string, Update>(offered);
            offered[update.Id] = update;
            PluginDataBase.Instance.SavePluginDatabase(offered, descriptors);
            try
            {
                JObject inserted = _su.Answer("Do-InsertHistoryItems",
                    "{\"insertHistoryItems\":[{\"packageID\":\"sutst01w\",\"installationStatus\":\"Success\"},{\"packageID\":\"notoffered\",\"installationStatus\":\"Success\"}]}");

                Dictionary<string, string> item = Attributes(HistoryItem(inserted, "sutst01w"));
                Assert.Equal("Installed", item["Status"]);
                Assert.Equal("1.0.0.1", item["Version"]);
                Assert.Equal("2026-11-02", item["PackageReleaseDate"]);
                Assert.Null(HistoryItem(inserted, "notoffered"));
                Assert.Equal(item, Attributes(HistoryItem(_su.Answer("Get-UpdateHistory"), "sutst01w")));
                PluginDataBase.Instance.SaveCheckUpdateHistoy();
                var mostRecent = _su.Answer("Get-MostRecentUpdateInfo")["mostRecentUpdateList"].ToDictionary(i => (string)i["name"], i => (string)i["value"]);
                Assert.Equal(item["UTCInstallDate"], mostRecent["UpdatesLastInstalled"]);
                Assert.InRange(DateTime.Parse(mostRecent["MostRecentScan"]), DateTime.Now.AddMinutes(-1), DateTime.Now);
                Assert.True(DateTime.Parse(mostRecent["NextScheduledScan"]) > DateTime.Now); // the weekly task's next run

                JObject deleted = _su.Answer("Do-DeleteHistoryItems", "{\"deleteHistoryItems\":[\"sutst01w\"]}");

                Assert.Null(HistoryItem(deleted, "sutst01w"));
                Assert.Null(HistoryItem(_su.Answer("Get-UpdateHistory"), "sutst01w"));
            }
            finally
            {
                PluginDataBase.Instance.SavePluginDatabase(before, descriptors);
                Tvsu.UpdateHistory.UpdateHistoryRecorder.Instance.Delete("sutst01w");
            }
        }

        [Fact]
        public void IgnoredUpdatesAreKeptUntilNoLongerIgnored()
        {
            Func<JObject, bool> listed = answer => answer["ignoredUpdates"].Any(u => (string)u["packageName"] == "SUTST_IGNORED");

            JObject set = _su.Answer("Set-IgnoredUpdates", "{\"ignoredUpdates\":[{\"packageName\":\"SUTST_IGNORED\",\"isIgnored\":\"true\"}]}");

            Assert.True(listed(set));
            Assert.True(listed(_su.Answer("Get-IgnoredUpdates")));

            _su.Answer("Set-IgnoredUpdates", "{\"ignoredUpdates\":[{\"packageName\":\"SUTST_IGNORED\",\"isIgnored\":\"false\"}]}");

            Assert.False(listed(_su.Answer("Get-IgnoredUpdates")));
        }

        [Fact]
        public void CriticalUpdateNumberCountsTheCriticalUpdatesTheLastCheckPicked()
        {
            Update critical = SystemUpdateFixture.Package("sutst02w", "Critical");
            Update recommended = SystemUpdateFixture.Package("sutst03w", "Recommended");
            foreach (Update update in new[] { critical, recommended })
            {
                update.Status = UpdateStatus.NEW;
                DataBase.Instance.Add(update);
                DataBase.Instance.ChangeStatus(update, UpdateStatus.PICK_LIST);
            }
            try
            {
                JObject answer = _su.Answer("Get-CriticalUpdateNumber", "{\"retrievalMethod\":\"UseCache\",\"language\":\"en\"}");

                Assert.Equal("Success", (string)answer["status"]);
                string[] ids = answer["updateList"].Select(u => (string)u["packageID"]).ToArray();
                Assert.Contains("sutst02w", ids);
                Assert.DoesNotContain("sutst03w", ids);
                Assert.Equal(ids.Length.ToString(), (string)answer["criticalUpdateNumber"]);
            }
            finally
            {
                DataBase.Instance.Delete(critical);
                DataBase.Instance.Delete(recommended);
            }
        }

        [Fact]
        public void AutoUpdateIsControlledByGroupPolicyWhenThePolicySetsIt()
        {
            const string request = "{\"InfoType\":\"IsAutoUpdateControlByGP\"}";
            Assert.Null(Registry.LocalMachine.OpenSubKey(CommercialPolicy));
            Assert.Equal("Failure", (string)_su.Answer("Get-GroupPolicyInfo", request)["status"]);
            // the topmost key the test creates goes again
            string created = new[] { @"Software\Policies", @"Software\Policies\Evritra", CommercialPolicy }
                .First(key => Registry.LocalMachine.OpenSubKey(key) == null);

            using (RegistryKey policy = Registry.LocalMachine.CreateSubKey(CommercialPolicy))
                policy.SetValue("AutoUpdateEnabled", "0");
            try
            {
                JObject answer = _su.Answer("Get-GroupPolicyInfo", request);

                Assert.Equal("Success", (string)answer["status"]);
                Assert.Equal("true", (string)answer["isAutoUpdateControlByGP"]);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(created, false);
            }
        }
    }
}
