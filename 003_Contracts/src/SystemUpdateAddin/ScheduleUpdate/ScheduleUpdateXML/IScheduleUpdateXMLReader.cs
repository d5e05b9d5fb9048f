namespace Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML
{
    public interface IScheduleUpdateXMLReader
    {
        string UpdateScheduleXmlPath { get; }

        string GetUpdateScheduleXMLPluginPath();

        UpdateScheduleXMLData ReadXMLOrDefault(string xmlFile);

        bool UpdateXml(UpdateScheduleXMLData updateScheduleXMLData);

        void CreateXML(UpdateScheduleXMLData xmlData);
    }
}
