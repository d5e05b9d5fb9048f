using System.Threading.Tasks;
using Telrevex.Util.Enum;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public interface ISystemUpdateAgentWrapper
    {
        PayloadTypes.DockInfoResponse GetDockInfo(string payload = "");

        Task SearchAndDownloadInstallUpdates(ExecuteType executeType, string DockId);

        void Set_IsInstancesRunning(bool isInstancesRunning);

        bool Get_IsInstancesRunning();

        void CancelKeepAlive();

        Task CheckUpdateTasklist();
    }
}
