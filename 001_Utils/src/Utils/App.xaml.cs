/*
 * Runs a process that shows one message box described by a JSON command-line argument and returns
 * the user's choice as its exit code. Startup parses the request and, when asked, checks Focus
 * Assist. It then sets the theme from the title and passes every request field to Win32Dialog,
 * exiting with what the dialog returns.
 */
using Newtonsoft.Json;
using System;
using System.Windows;
using Utils;

namespace SUMessageBox
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected async override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Assumes at least one argument holding valid JSON. With no argument, Args[0] throws
            // before anything is shown.
            SUMessageBoxRequest SUMessageBoxArgument = JsonConvert.DeserializeObject<SUMessageBoxRequest>(e.Args[0]);
            bool inFocusMode = false;
            if (SUMessageBoxArgument.CancelInDND)
            {
                // Builds that have the formal API try it first, and a throw there drops back to
                // the older state query. Any level other than NoFocus counts as being in focus
                // mode.
                if (SystemVersionUtil.IsFormalDNDAPISupported())
                {
                    try
                    {
                        inFocusMode = Utils.FocusAssistUtil.IsInFocusMode();
                    }
                    catch
                    {
                        inFocusMode = Utils.FocusAssistUtil.GetFocusAssistState() != (uint)Utils.FocusAssistUtil.FocusAssistLevel.NoFocus;
                    }
                }
                else
                {
                    inFocusMode = Utils.FocusAssistUtil.GetFocusAssistState() != (uint)Utils.FocusAssistUtil.FocusAssistLevel.NoFocus;
                }
            }
            if (inFocusMode)
            {
                // The box is never shown; a distinct exit code tells the caller it was suppressed.
                Environment.Exit(-7);
            }
            else
            {
                await ThemeManager.Instance.Initialize(SUMessageBoxArgument.Title);
                // Exits straight away with the dialog's result, so nothing after the dialog runs
                // in this process.
                Environment.Exit(await Win32Dialog.ShowAsync(SUMessageBoxArgument.Title, SUMessageBoxArgument.Message, SUMessageBoxArgument.PrimaryButton, SUMessageBoxArgument.SecondaryButton, SUMessageBoxArgument.ThirdButton, SUMessageBoxArgument.IsCloseBtnVisible, SUMessageBoxArgument.RightToLeft, SUMessageBoxArgument.Warning, SUMessageBoxArgument.CompanyLogoName, SUMessageBoxArgument.CompanyName, SUMessageBoxArgument.AccCloseName, SUMessageBoxArgument.AccCompanyLogoName, SUMessageBoxArgument.AutoClose));
            }
        }
    }
}
