namespace Tvsu.Sdk.Event
{

	/// <summary>
	/// A substitution Factory for Obsolete ProcessEvent
	/// 1. for SearchLocalRepositories------SearchLocalProcessEvent
	/// 2. for DownloadExecution----------DownloadProcessEvent
	/// 3. for InstallExecution---InstallProcessEvent
	/// 4. for common processes---CommonProcessEvent
	/// </summary>
	public class ProcessEvent
    {	
        /// <summary>
        /// This Progress is separate from the Progress on each typed event below; updating one
        /// never updates the other.
        /// </summary>
        private int progress;
        /// <summary>
        /// Each typed event slot is independent and any of them may be null at the same time, so
        /// readers must null-check the slot for the phase they expect.
        /// </summary>
        private SearchLocalProcessEvent spe;
        private DownloadProcessEvent dpe;
        private InstallProcessEvent ipe;
        private CommonProcessEvent cpe;
        private string groupProcessName;
        private string processName;

    	///synthetic accessor methods
    	/// <summary>
    	///set the property Progress
    	/// </summary>
    	public int Progress
    	{
    		get {return progress;}
    		set {progress=value; }
    	}
    	
    	/// <summary>
    	///set the property GroupProcessName
    	/// </summary>
    	public string GroupProcessName
		{
			get {return this.groupProcessName ;}
			set {this.groupProcessName =value;}
			
		}
    	
    	/// <summary>
    	///set the property ProcessName
    	/// </summary>
    	public string ProcessName
    	{
    		get {return processName;}
    		set {processName=value;}
    	}
    	
    	///Obsolte methods for the event
    	/// <summary>
    	///set the Searching Event
    	/// </summary>
    	public SearchLocalProcessEvent SearchingEvent
    	{
    		get {return spe;}
    		set {spe=value;}
    	}
		
		
		public CommonProcessEvent CommonEvent
		{
			get {return cpe;}
			set {cpe=value;}
		}
		
		/// <summary>
		///set the Download Event
		/// </summary>
    	public DownloadProcessEvent DownloadEvent
    	{
    		get {return dpe;}
    		set {dpe=value;}
    	}
    	
    	/// <summary>
    	///set the Install Event
    	/// </summary>
    	public InstallProcessEvent InstallEvent
    	{
    		get {return ipe;}
    		set {ipe=value;}
    	}
    }
}
