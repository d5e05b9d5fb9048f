// Stand-in for the Vantage service SDK's WinRT helper: the package family name of a packaged (UWP) app's
// process. No process here belongs to an app package, so a process has none.
namespace Evritra.VantageService.Utilities.WinRTHelper
{
    public static class WinRtUtil
    {
        public static string GetPackageFamilyName(uint pid) => null;
    }
}
