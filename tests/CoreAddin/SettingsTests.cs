using Evritra.VantageService.Utilities.Contract.LocalConfig;
using Newtonsoft.Json;
using Xunit;

namespace Program.Tests.CoreAddin
{
    [Collection("CoreAddin")]
    public class SettingsTests
    {
        const string Contract = "Evritra.Vantage.AddinSetting";
        readonly CoreAddinFixture _core;

        public SettingsTests(CoreAddinFixture core) => _core = core;

        LocalSetting Read(string component, string user, string key) => JsonConvert.DeserializeObject<LocalSetting>(
            _core.Send(Contract, "ReadSetting", $"{{\"Component\":\"{component}\",\"UserName\":\"{user}\",\"Key\":\"{key}\"}}").Payload);

        [Fact]
        public void SettingsAreWrittenReadListedAndDeletedInTheMigratedStore()
        {
            Assert.Equal("true", Read("SystemUpdate", "alice", "AutoUpdate").Value);

            const string theme = "{\"Component\":\"Shell\",\"UserName\":\"bob\",\"Key\":\"Theme\",\"Value\":\"dark\"}";
            Assert.Equal("true", _core.Send(Contract, "WriteSetting", theme).Payload);
            Assert.Equal("dark", Read("Shell", "bob", "Theme").Value);
            Assert.Equal("{\"AllSettings\":{\"Theme\":\"dark\"}}", _core.Send(Contract, "ReadAllSettings", theme).Payload);

            Assert.Equal("true", _core.Send(Contract, "DeleteSetting", theme).Payload);
            Assert.Null(Read("Shell", "bob", "Theme").Value);
            Assert.Equal("true", _core.Send(Contract, "DeleteTable", theme).Payload);
            Assert.Equal("{\"AllSettings\":null}", _core.Send(Contract, "ReadAllSettings", theme).Payload);
        }

        [Fact]
        public void ReadingWhatWasNeverWrittenAnswersWithoutAValue()
        {
            LocalSetting unknownKey = Read("SystemUpdate", "alice", "Never");
            LocalSetting unknownComponent = Read("Nobody", "alice", "AutoUpdate");

            Assert.Equal("Never", unknownKey.Key);
            Assert.Null(unknownKey.Value);
            Assert.Null(unknownComponent.Value);
        }

        [Fact]
        public void UnknownContractOrCommandIsNotSupported()
        {
            var unknownCommand = _core.Send(Contract, "Erase");
            var unknownContract = _core.Send("Vantage.Nothing", "List-All");

            Assert.Equal(404, unknownCommand.ErrorCode);
            Assert.Equal(Contract + "-Erase is not supported", unknownCommand.ErrorDesc);
            Assert.Equal(404, unknownContract.ErrorCode);
        }
    }
}
