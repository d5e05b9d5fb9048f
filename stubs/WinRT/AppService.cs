// Stand-in for Windows.ApplicationModel.AppService (WinRT): the connection to an app service of an
// installed app package. No app package is installed here, so a connection never opens (as on Windows
// when the package is missing: AppNotInstalled) and a message sent gets no answer.
using System.Threading.Tasks;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus
    {
        Success = 0,
        AppNotInstalled = 1
    }

    public sealed class AppServiceResponse
    {
        public ValueSet Message { get; internal set; }
    }

    public sealed class AppServiceConnection
    {
        public string PackageFamilyName { get; set; }

        public string AppServiceName { get; set; }

        public Task<AppServiceConnectionStatus> OpenAsync()
        {
            return Task.FromResult(AppServiceConnectionStatus.AppNotInstalled);
        }

        public Task<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            return Task.FromResult(new AppServiceResponse());
        }
    }
}
