/*
 * Decides the final list of updates to offer by merging the session's requested updates with
 * updates the local database holds as deferred or declined. Start runs the work on a separate
 * thread and blocks until it ends. That thread reconciles each deferred database entry against the
 * request, either marking the matching entry DEFERRED or changing the database status to
 * NOT_SUPPORTED. PostProcess then marks declined entries and drops on-demand recommended ones when
 * offers are off. It appends the rest to the session's response and moves the session to the
 * applicability state. Progress is a counter raised in steps as the work proceeds.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Threading;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvsu.Sdk;
using Tvsu.Sdk.Event;
using Telrevex.Util;
using Tvsu.Util.Log;
using Telrevex.XmlPackageProcessor;
using Tvsu.Gur;
using Tvsu.Engine.DataBaseExceptions;
using Level = Telrevex.Util.Log.Level;


namespace Tvsu.Engine.Process
{
    public class PackageDescriminatorProcess : AbstractProcess
    {
        #region attributes
        private static TvsuLogger tvsuLogger = TvsuLogger.Instance;
        /// <summary>
        /// Result of the worker thread, read by ChangeStateForPackages in PostProcess; it stays
        /// null if the worker fails before assigning it.
        /// </summary>
        private Update[] uds;
        protected Thread lunchPDP;
        /// <summary>
        /// Percentage read by progress; raised in steps by ManageDeferredPackages and set to 100
        /// when the worker finishes.
        /// </summary>
        private int progressPorcent;
        private String ProcessName = "PackageDescriminatorProcess";
        private String GROUPPROCESSNAME = "DownloaderGroup";
        /// <summary>
        /// Set together with ex by Cancel; PostProcess rethrows ex instead of producing results.
        /// </summary>
        private bool exception = false;
        private Exception ex;
        #endregion

        public PackageDescriminatorProcess()
        {
        }

        #region Methods

        /// <summary>
        /// Determines which update packages will be available to install.
        /// Once determined which packages are available,
        /// the method searches on the database if there are any DEFERRED
        /// packages that are not on that list (it adds them if they are DEFERRED too,
        /// or it changes their status to NOT_SUPPORTED if they are not DEFERRED).
        /// The DECLINED packages are returned in their own containger, apart from the
        /// rest of packages.
        /// </summary>
        private void LaunchPackageDescriminatorProcess()
        {
            try
            {
                tvsuLogger.Logger.Log (Level.INFO, "Launching PackageDescriminatorProcess");
                // The request is copied into an Update array; any request entry that is not an
                // Update becomes null here.
                Update[] tempList = new Update[session.UpdateRequest.Count];
                for (int i = 0; i < session.UpdateRequest.Count; i++)
                {
                    tempList[i] = session.UpdateRequest[i] as Update;
                }
                uds = ManageDeferredPackages (tempList);
           
                // Reached only when ManageDeferredPackages returns; a failure is logged and
                // swallowed, so Start still returns normally and progress keeps its last partial
                // value.
                this.progressPorcent = 100;
                
            }
            catch(Exception e)
            {
                tvsuLogger.Severe ("There is an error en the process", e);
            
            }
           
        }
        /// <summary>
        /// Determines which update packages need to be installed.
        /// </summary>
        private Update[] ManageDeferredPackages (Update[] updates)
        {
            DataBase dataBase = DataBase.Instance;
            // The database is queried twice, once to size the array and once to fill it.
            Update[] deferredUpdates = new Update[dataBase.GetUpdateWithStatus (UpdateStatus.DEFERRED).Count];
            int i = 0;
            foreach (Update u in dataBase.GetUpdateWithStatus (UpdateStatus.DEFERRED)) {
                deferredUpdates [i] = u;
                i++;
            }
            ArrayList updatesList = new ArrayList();
            // Progress is split into updates.Length + 1 equal integer steps: with 3 requested
            // updates each step is 25, one step is added here and one more per deferred entry, and
            // the worker sets 100 at the end either way.
            int progressPartial = (updates.Length != 0) ? 100 / (updates.Length + 1) : 100;
            progressPorcent += progressPartial;
            //Adding the updates discrimating process to the resulting list.
            for (int j = 0; j < updates.Length; j++)
            {
                // Every requested update goes into the result; deferred entries only change the
                // status of matching entries and are never added themselves.
                updatesList.Add(updates[j]);
            }
            //Adding the deferred packages list.
            for (int k = 0; k < deferredUpdates.Length; k++) {
                // A supported deferred entry is either retired, when IsUpdateAtLowLevel matches
                // it, or used to mark the matching result entry DEFERRED.
                if (IsUpdateSupported (deferredUpdates [k], updates)) {
                    tvsuLogger.Logger.Log (Level.INFO, "The update " + deferredUpdates[k].Id + " is still supported");
                    if (IsUpdateAtLowLevel (deferredUpdates [k], updates)) {
                        try {
                            tvsuLogger.Logger.Log (Level.CONFIG, "The update " + deferredUpdates[k].Id + " is at low level, has a newer version, we will change its status to Not Supported");
                            dataBase.ChangeStatus (deferredUpdates[k], UpdateStatus.NOT_SUPPORTED);
                        }
                        catch (UpdateNotFoundException e) {
                            tvsuLogger.Logger.Log (Level.SEVERE, "The update " + deferredUpdates[k].Id + " was not found in the database " + e.Message);
                        }
                    }
                    else
                    {
                        //Make status DEFERRED
                        tvsuLogger.Logger.Log(Level.INFO, "The update " + deferredUpdates[k]?.ToString() + " will be added to the pickList");
                        // Prefer a result entry with the same Id and ServerURL, then fall back to
                        // any entry with the same Id, so a deferral still carries over when the
                        // same update now comes from another server.
                        int pos = GetPositionInList(deferredUpdates[k], updatesList, true);
                        if (pos > -1)
                        {
                            ((Update)updatesList[pos]).Status = UpdateStatus.DEFERRED;
                        }
                        else
                        {
                            pos = GetPositionInList(deferredUpdates[k], updatesList, false);
                            if (pos > -1)
                            {
                                ((Update)updatesList[pos]).Status = UpdateStatus.DEFERRED;
                            }
                            else
                            {
                                // Reached when IsUpdateSupported returned true without finding the
                                // Id in the request, because then no result entry has that Id.
                                tvsuLogger.Logger.Log(Level.SEVERE, "The update " + deferredUpdates[k].Id + " has not been added to the picklist");
                            }
                        }
                    }
                } else {
                    try {
                        tvsuLogger.Logger.Log (Level.CONFIG, "The update " + deferredUpdates[k].Id + " will change its status to Not Supported");
                        // The entry is absent from the request although an available repository
                        // covers its location, so the database marks it NOT_SUPPORTED; a missing
                        // database row is only logged.
                        dataBase.ChangeStatus (deferredUpdates[k], UpdateStatus.NOT_SUPPORTED);
                    }
                    catch (UpdateNotFoundException e) {
                        tvsuLogger.Logger.Log (Level.SEVERE, "The update " + deferredUpdates[k].Id + " was not found in the database " + e.Message);
                    }
                }
                progressPorcent += progressPartial;
            }
            // Copies the result list into an array in request order.
            Update[] uds = new Update[updatesList.Count];
            int index = 0;
            foreach (Update u in updatesList) {
                 uds[index] = (Update)u;
                 index++;
            }
            return uds;
        }

        /// <summary>
        /// Returns true if the reviewedUpdate is present on the given update list,
        /// indicating that it is still supported, or if it is not in that list and
        /// no other configured repository location that is still available covers it.
        /// </summary>
        private bool IsUpdateSupported (Update reviewedUpdate, Update[] updateList) {
            // Returns true when the Id is in the list, compared case-insensitively. Otherwise it
            // returns true only if no configured repository that is not marked failed covers the
            // update's location, so false means the update is missing although a working
            // repository should have listed it.
            bool found = false, supported = false;
            for (int i = 0; i < updateList.Length; i++) {
                if (String.Compare (reviewedUpdate.Id, updateList [i].Id, true, CultureInfo.InvariantCulture) == 0) {
                    tvsuLogger.Fine ("In -> "+updateList [i].Status.ToString());
                    tvsuLogger.Fine ("true will be returned");
                    found = true;
                    break;
                }
            }
            if (found) {
                supported = true;
            }
            else {
                bool supportedByEachOtherRepositoryLocations = false;
                String reviewedUpdateServerURL = reviewedUpdate.RepositoryLocation;
                foreach (String currentRepositoryLocation in EnvironmentManager.Instance.AryStrLocalRepositories) {
                    // Pairs that involve the fixed download host on either side or the
                    // SUPPORTCENTER setting count only when both apply and SUPPORTCENTER is not in
                    // the failed-repository table; all other pairs are compared by path.
                    if ((reviewedUpdateServerURL.
                        ToLower (CultureInfo.InvariantCulture).
                        IndexOf ("download.evritra.com") > -1) ||
                        currentRepositoryLocation.
                        ToUpper (CultureInfo.InvariantCulture).
                        Trim ().Equals ("SUPPORTCENTER"))
                    {
                        if ((reviewedUpdateServerURL.
                            ToLower (CultureInfo.InvariantCulture).
                            IndexOf ("download.evritra.com") > -1) &&
                            (currentRepositoryLocation.ToUpper (CultureInfo.InvariantCulture).
                            Trim ().Equals ("SUPPORTCENTER")) &&
                            (!Telrevex.Util.EnvironmentUtilities.FailedRepository.ContainsKey(
                            (object)"SUPPORTCENTER")))
                        {
                            supportedByEachOtherRepositoryLocations = true;
                            break;
                        }
                    }
                    else
                    {
                        try
                        {
                            // Appending a backslash before GetDirectoryName turns a folder path
                            // into itself, e.g. "c:\repo" becomes "C:\REPO\" and then "C:\REPO"; a
                            // path GetDirectoryName rejects is skipped by the catch.
                            String currentPath = System.IO.Path.GetDirectoryName(
                                currentRepositoryLocation.ToUpper(CultureInfo.InvariantCulture) + "\\");
                            String reviewedUpdateServerURLPath = System.IO.Path.GetDirectoryName(
                                reviewedUpdateServerURL.ToUpper(CultureInfo.InvariantCulture) + "\\");
                            // The failed-repository table is checked under the update's normalized
                            // path, so a location that failed earlier does not count as covering.
                            if (currentPath.Equals(reviewedUpdateServerURLPath) &&
                                (!Telrevex.Util.EnvironmentUtilities.FailedRepository.
                                ContainsKey(reviewedUpdateServerURLPath)))
                            {
                                supportedByEachOtherRepositoryLocations = true;
                                break;
                            }
                        }
                        catch (Exception) {
                            //Some repository path does not exists, it will be ignored
                        }
                    }
                }
                if (!supportedByEachOtherRepositoryLocations) {
                    supported = true;
                }
            }
            if (supported) {
                tvsuLogger.Logger.Log (Level.SEVERE, "The update " + reviewedUpdate.Id + " is still supported");
            }
            return supported;
        }

        /// <summary>
        /// Indicates if the reviewedUpdate is at a lower version, inside the current updateList
        /// </summary>
        private bool IsUpdateAtLowLevel (Update reviewedUpdate, Update[] updateList)
        {
            // True for the first entry with the same Id and package name, both compared
            // case-insensitively, where LevelVersionParser.parseVersion returns false against the
            // listed version twice: once for the reviewed version prefixed with "^" and once for
            // the plain reviewed version.
            bool result = false;
            for (int i = 0; i < updateList.Length; i++)
            {
                if (String.Compare (reviewedUpdate.Id, updateList[i].Id, true, CultureInfo.InvariantCulture) == 0 &&
                    String.Compare (reviewedUpdate.Package.Name, updateList[i].Package.Name, true, CultureInfo.InvariantCulture) == 0 &&
                    (!LevelVersionParser.parseVersion ("^" + reviewedUpdate.Package.Version, updateList[i].Package.Version) &&
                    !LevelVersionParser.parseVersion (reviewedUpdate.Package.Version, updateList[i].Package.Version)))
                {
                        tvsuLogger.Logger.Log (Level.SEVERE, "The reviewed update " + reviewedUpdate.Id + " is at a LOWER level, the status must be changed to NOT_SUPPORTED");
                        result = true;
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the index of the first entry with the same Id, also requiring the same ServerURL
        /// when bCompareServerpath is true, all compared case-insensitively; returns -1 when none
        /// matches.
        /// </summary>
        private int GetPositionInList (Update deferredUpdate, ArrayList list, bool bCompareServerpath)
        {
            int pos = -1;
            for (int i = 0; i < list.Count; i++)
            {
                if (bCompareServerpath)
                {
                    if ((String.Compare (((Update)list[i]).Id, deferredUpdate.Id, true, CultureInfo.InvariantCulture) == 0 &&
                        String.Compare(((Update)list[i]).ServerURL, deferredUpdate.ServerURL, true, CultureInfo.InvariantCulture) == 0))
                    {
                        pos = i;
                        break;
                    }
                }
                else if (String.Compare (((Update)list[i]).Id, deferredUpdate.Id, true, CultureInfo.InvariantCulture) == 0)
                {
                    pos = i;
                    break;
                }
            }
            return pos;
        }

        /// <summary>
        /// Marks entries of the worker's result DECLINED in place, since tempUpts is the same array
        /// as uds. A first pass matches declined database entries by Id and ServerURL. The Id-only
        /// pass runs only if that first pass matched nothing, so one exact match anywhere turns off
        /// the fallback for every other declined entry.
        /// </summary>
        private Update[] ChangeStateForPackages()
        {

            DataBase dataBase = DataBase.Instance;
            Update[] tempUpts = this.uds;
            IList declinedPackages = dataBase.GetUpdateWithStatus(UpdateStatus.DECLINED);
            bool urlmatch = false;
            //try to do exact match
            for (int k = 0; k < declinedPackages.Count; k++)
            {
                for (int i = 0; i < tempUpts.Length; i++)
                {
                    if (String.Compare(((Update)declinedPackages[k]).Id, tempUpts[i].Id, true, CultureInfo.InvariantCulture) == 0
                        && String.Compare(((Update)declinedPackages[k]).ServerURL, tempUpts[i].ServerURL, true, CultureInfo.InvariantCulture) == 0)
                    {
                        tempUpts[i].Status = UpdateStatus.DECLINED;
                        urlmatch = true;
                        break;
                    }
                }
            }
            if (!urlmatch)
            {
                //match and th url does not match
                for (int k = 0; k < declinedPackages.Count; k++)
                {
                    for (int i = 0; i < tempUpts.Length; i++)
                    {
                        if (String.Compare(((Update)declinedPackages[k]).Id, tempUpts[i].Id, true, CultureInfo.InvariantCulture) == 0)
                        {
                            tempUpts[i].Status = UpdateStatus.DECLINED;
                            break;
                        }
                    }
                }
            }
            return tempUpts;
        }

        #endregion

        /// <summary>
        /// Snapshot of progressPorcent, which the worker thread writes while Start waits.
        /// </summary>
        public override Tvsu.Sdk.Event.IEvent progress
        {
            get
            {
                CommonProcessEvent cpe = new CommonProcessEvent();
                cpe.Progress = this.progressPorcent;
                cpe.ProcessName = this.processName;
                cpe.GroupProcessName = this.GROUPPROCESSNAME;
                return cpe;
            }
        }

        public override string processName => this.ProcessName;

        public override string GroupProcessName => this.GROUPPROCESSNAME;

        public override void PreProcess()
        {
            
        }

        public override void Start()
        {
            // The worker runs on its own thread, but Start polls IsAlive every 300 ms and returns
            // only after it ends, so to its caller the step is still synchronous.
            ThreadStart tsProcessLaunch = new ThreadStart(LaunchPackageDescriminatorProcess);
            this.lunchPDP = new Thread(tsProcessLaunch);
            this.lunchPDP.Start();

            while (this.lunchPDP.IsAlive)
            {
                Thread.Sleep(300);
            }
        }

        public override void PostProcess()
        {
            if (exception)
            {
                // A Cancel during Start does not stop the worker; it takes effect here, before any
                // result reaches the session.
                throw ex;
            }
            Update[] tempUpdate = ChangeStateForPackages();

            foreach(Update packagetoInstall in tempUpdate)
            {
                // Updates with severity RECOMMENDED_ON_DEMAND are left out when
                // EnvironmentManager.BOfferEnabled is false; updates with no severity are always
                // added.
                if(packagetoInstall.Package.Severity != null && packagetoInstall.Package.Severity.Type == SeverityType.RECOMMENDED_ON_DEMAND)
                {
                    bool b = false;
                    if (EnvironmentManager.BOfferEnabled == b)
                        continue;
                }
                // Entries are appended to whatever the response already holds, DECLINED ones
                // included.
                session.UpdateResponse.Add(packagetoInstall);
            }           

            // In the APPLICABILITY state the downloader steps log their external-files sub-phase,
            // and the index downloader splits files by location.
            session.SessionState = Session.State.APPLICABILITY;
        }

        public override void Cancel()
        {
            tvsuLogger.Logger.Log(Level.INFO, "Canceling Package Descriminator Process");
            // Only records the cancel; the worker thread keeps running and PostProcess throws
            // afterwards.
            exception = true;
            ex = new UserCancelException("User cancelled");
        }
    }
}
