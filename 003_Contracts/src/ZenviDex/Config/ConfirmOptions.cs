using System;
using System.Collections.Generic;
using Tvsu.Beans;

namespace Evritra.Vantage.SystemUpdateAddin.Config
{
    /// <summary>
    /// How the user is asked to confirm the install of updates that restart or shut down the machine
    /// </summary>
    public class ConfirmOptions
    {
        /// <summary>The dialog offers Later as a deferral the policy counts</summary>
        public bool SupportDefer { get; set; }

        /// <summary>The dialog offers Later</summary>
        public bool SupportLater { get; set; }

        /// <summary>The dialog closes by itself after a while</summary>
        public bool AutoClose { get; set; }

        /// <summary>Vantage is shown with the install status once the user agreed</summary>
        public bool ShowRebootDelayed { get; set; }

        /// <summary>The available updates by package id, to describe the ones asked about</summary>
        public Dictionary<string, Update> AvailableUpdateList { get; set; }

        /// <summary>The app whose name the dialog shows</summary>
        public string AppName { get; set; }

        /// <summary>The dialog is not shown while the user does not want to be disturbed</summary>
        public bool DetectDND { get; set; }

        /// <summary>Called when the user did not agree</summary>
        public Action CancelScheduleUpdateHandler { get; set; }
    }
}
