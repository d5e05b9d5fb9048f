namespace Tvsu.Environment
{
    /// <summary>
    /// The folders of the engine's environment that the schedule reader takes from EnvironmentManager.
    /// </summary>
    public interface IEnvironmentManager
    {
        string GetAddinAppDataFolder();

        string GetAppProgramDataFolder();
    }
}
