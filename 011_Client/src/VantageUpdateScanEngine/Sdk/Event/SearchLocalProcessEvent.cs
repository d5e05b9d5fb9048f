namespace Tvsu.Sdk.Event
{

    /// <summary>
    /// Represents an SearchLocalProcessEvent.
    /// </summary>
    public class SearchLocalProcessEvent : AbstractEvent
    {
        private string currentLocalRepository;
        private string currentSearchingFolder;
        /// <summary>
        /// Public fields that start at -1 until a caller assigns them. DisplayText shows them
        /// unchanged, so an unset event reads "(-1 of -1)".
        /// </summary>
        public int indexRep = -1;
        public int totalReps = -1;

        /// <summary>
        ///  SearchLocalProcessEvent() *
        /// </summary>
        public SearchLocalProcessEvent()
        { }

        /// <summary>
        ///  Gets the property: DisplayText
        /// </summary>
        public string DisplayText
        {
            // A null repository name formats as empty text. With name "Repo", indexRep 2 and
            // totalReps 5 this gives "Repo (2 of 5)".
            get { return string.Format("{0} ({1} of {2})", currentLocalRepository, indexRep, totalReps); }
        }

        /// <summary>
        ///  Gets or Sets the property: CurrentLocalRepository
        /// </summary>
        public string CurrentLocalRepository
        {
            get { return currentLocalRepository; }
            set { currentLocalRepository = value; }

        }

        /// <summary>
        ///  Gets or Sets the property: CurrentSearchingFolder
        /// </summary>
        public string CurrentSearchingFolder
        {
            get { return currentSearchingFolder; }
            set { currentSearchingFolder = value; }
        }
    }
}
