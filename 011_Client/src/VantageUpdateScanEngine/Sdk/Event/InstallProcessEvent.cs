namespace Tvsu.Sdk.Event
{

	/// <summary>
	/// Represents an InstallProcessEvent.
	/// </summary>

    public class InstallProcessEvent : AbstractEvent
	{
        /// <summary>
        /// Plain counts set by the publisher. No range check ties the current update to the total,
        /// and the description stays null until set, so readers must allow for both.
        /// </summary>
        private int currentUpdateInstalled;
        private int totalUpdatesToInstall;
        private string currentDescriptionInstalling;

        public InstallProcessEvent()
        {}

        /// <summary>
        ///  Gets or Sets the property: CurrentUpdateInstalled
        /// </summary>
        public int CurrentUpdateInstalled
        {
            get { return currentUpdateInstalled; }
            set { currentUpdateInstalled = value; }
        }

        /// <summary>
        ///  Gets or Sets the property: TotalUpdatesToInstall
        /// </summary>
        public int TotalUpdatesToInstall
        {
            get { return totalUpdatesToInstall; }
            set { totalUpdatesToInstall = value; }
        }

        /// <summary>
        ///  Gets or Sets the property: CurrentDescriptionInstalling
        /// </summary>
        public string CurrentDescriptionInstalling
        {
            get { return currentDescriptionInstalling; }
            set { currentDescriptionInstalling = value; }
        }
}
}
