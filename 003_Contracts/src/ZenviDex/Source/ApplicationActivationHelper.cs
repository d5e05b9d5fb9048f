using System;
using Tvsu.Util;

namespace Evritra.Vantage.SystemUpdateAddin
{
    /// <summary>
    /// Starts a packaged (UWP) app by its user model id through the Windows shell's application activation manager.
    /// </summary>
    internal static class ApplicationActivationHelper
    {
        public static IntPtr ActivateApplication(string appUserModelId, string arguments, ActivateOptions options, out uint processId)
        {
            var manager = (IApplicationActivationManager)new ApplicationActivationManager();
            return manager.ActivateApplication(appUserModelId, arguments, options, out processId);
        }
    }
}
