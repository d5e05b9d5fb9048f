/*
 * Turns a list of candidate updates into an ordered install list that takes each update's coreqs
 * and child updates into account. LoadCoreqsProcessor loads the coreqs, keeps the updates that
 * have no coreq list, and groups them by reboot type. It then re-filters them against the original
 * list and places child updates after their parents. CoreqProcessor runs that step first, loads
 * each update's detector, removes coreqs that are already installed, and walks the coreq tree
 * depth first so each coreq comes ahead of the update that needs it, marking undetermined updates
 * as picked in the database along the way. The state shared across these steps is the static
 * GUR2.CandidateUpdates list, plus a cancel flag and a progress value that a progress bar reads.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using Tvsu.Beans;
using Tvsu.Gur;
using Tvsu.Util.Log;
using Newtonsoft.Json;
using Level = Telrevex.Util.Log.Level;

namespace Tvsu.Coreq
{
    /// <summary>
    /// This class is a processor of Coreqs, which uses recursives 
    /// methods to navigate through the Update and checking if it is 
    /// necessary to install coreqs before it.
    /// This component can be used to obtain a list ordered by coreqs, to
    /// use in the installation process.
    /// </summary>
    public class CoreqProcessor : AbstractUpdateProcessor
    {
        ///Logger instance
        private static TvsuLogger tvsuLog = TvsuLogger.Instance;

        //constructor
        public CoreqProcessor() { }

        /// <summary>
        /// Cancel sets this flag. ProcessUpdatesImplementation checks it between stages and returns
        /// null when it is set. Once set, it stays set for this instance.
        /// </summary>
        private bool cancel;

        /// <summary>
        /// Empiric number of non-proportional steps.
        /// </summary>
        private const float numberOfSteps = 100;
        /// <summary>
        /// Progress in percent. Detection fills 0 to 95, and the later stages move it to 95, 97, 98
        /// and then 100.
        /// </summary>
        private float currentStep = 0;

        private void UpdateDatabaseStatus(Update update)
        {
            // Only an update whose status is still undetermined moves to PICK_LIST. Any other
            // status is left as it is, so visiting the same update again does not rewrite it.
            if (update.Status == UpdateStatus.NOT_DETERMINED)
            {
                try
                {
                    // The in-memory status changes before the database call. If that call throws,
                    // the object still says PICK_LIST and the error is only logged.
                    update.Status = UpdateStatus.PICK_LIST;
                    Engine.DataBase.Instance.ChangeStatus(update, UpdateStatus.PICK_LIST);
                }
                catch (Exception e)
                {
                    tvsuLog.Logger.Log(Level.ERROR, "Error changing update status: " + update.Id, e);
                }
            }
        }

        /// <summary>
        /// This method is part of recursion used by CheckCoreqs.
        /// </summary>
        private void AddUpdateList(Update update, ArrayList updatelists, ArrayList updatelists2)
        {
            // An update, with its coreqs and children, is added only if it has not been visited
            // yet, is not installed, and passes both the dependency check and the critical-version
            // check.
            if ((updatelists2.IndexOf(update) ==-1)
                && (!update.Detector.DetectInstalled ) 
                && (update.Detector.DetectDependence)
                && ((update.Detector.DetectCriticalVersion)))
            {
                // Marking the update as visited before going deeper keeps a coreq cycle from
                // recursing forever and keeps duplicates out of the output.
                updatelists2.Add(update);
                UpdateDatabaseStatus(update);
                // Coreqs go into the output before the update itself, depth first. Example: A has
                // coreq B and child C, and all three pass the checks, so the output becomes B, A,
                // C.
                if (update.Detector.CoreqUpdates!=null)
                    for (int i = 0; i < update.Detector.CoreqUpdates.Length; i++)
                    {
                        Update up2 = update.Detector.CoreqUpdates[i];
                        AddUpdateList(up2, updatelists, updatelists2);
                    }
                updatelists.Add(update);
                // Child updates come after their parent, and each child has its own coreqs ahead
                // of it.
                Update[] childUpdates = update.Detector.ChildUpdates;
                if (childUpdates != null)
                {
                    for (int i = 0; i < childUpdates.Length; i++)
                    {
                        AddUpdateList(childUpdates[i], updatelists, updatelists2);
                    }
                }

            }
        }

        /// <summary>
        /// Keeps, in input order, only the updates whose detector is null or has no coreq list.
        /// </summary>
        private Update[] GetUncoreqUpdates(Update[] ups)
        {
            ArrayList list = new ArrayList();

            foreach (Update up in ups)
            {
                if (up.Detector != null && up.Detector.CoreqUpdates != null)
                {
                    GetUncoreqUpdates(up.Detector.CoreqUpdates);
                }
                else
                {
                    list.Add(up);
                }
            }

            return (Update[])list.ToArray(typeof(Update));
        }

        /// <summary>
        /// Groups the updates by reboot type in this order: no reboot entry or NEVER, then
        /// POSTPONED, UNINSTALL, FORCE and IMMEDIATELY, keeping input order inside each group.
        /// Package.Reboot is read without a check, so every update needs a Package. Example:
        /// X(FORCE), Y(no reboot entry), Z(POSTPONED) give Y, Z, X.
        /// </summary>
        private Update[] OrderUpdatesByRebootType(Update[] ups)
        {
            ArrayList list = new ArrayList();

            foreach (Update up in ups)
            {
                if (up.Package.Reboot == null || (up.Package.Reboot != null && up.Package.Reboot.Type == Telrevex.XmlPackageProcessor.RebootType.NEVER))
                {
                    list.Add(up);
                }
            }

            foreach (Update up in ups)
            {
                if (up.Package.Reboot != null && up.Package.Reboot.Type == Telrevex.XmlPackageProcessor.RebootType.POSTPONED)
                {
                    list.Add(up);
                }
            }

            foreach (Update up in ups)
            {
                if (up.Package.Reboot != null && up.Package.Reboot.Type == Telrevex.XmlPackageProcessor.RebootType.UNINSTALL)
                {
                    list.Add(up);
                }
            }

            foreach (Update up in ups)
            {
                if (up.Package.Reboot != null && up.Package.Reboot.Type == Telrevex.XmlPackageProcessor.RebootType.FORCE)
                {
                    list.Add(up);
                }
            }

            foreach (Update up in ups)
            {
                if (up.Package.Reboot != null && up.Package.Reboot.Type == Telrevex.XmlPackageProcessor.RebootType.IMMEDIATELY)
                {
                    list.Add(up);
                }
            }

            return (Update[])list.ToArray(typeof(Update));
        }

        /// <summary>
        /// Keeps each member of ups that also appears in updates (by Equals), once only. For each
        /// update in ups that has children, it orders those children against the same updates list
        /// and merges them in after the current entries.
        /// </summary>
        private Update[] OrderUpdatesByCoreq(Update[] ups, Update[] updates)
        {
            ArrayList list = new ArrayList();

            foreach (Update up in ups)
            {
                foreach (Update up2 in updates)
                {
                    if (up2.Equals(up))
                    {
                        if (list.IndexOf(up) < 0)
                        {
                            list.Add(up);
                        }
                    }
                }

                if (up.Detector != null && up.Detector.ChildUpdates != null)
                {
                    FilterUpdates(list, OrderUpdatesByCoreq(up.Detector.ChildUpdates, updates));
                }
            }

            return (Update[])list.ToArray(typeof(Update));
        }

        /// <summary>
        /// Appends each update to the end of list, first removing an earlier copy if there is one.
        /// Example: A, B, C merged with [A] becomes B, C, A.
        /// </summary>
        private void FilterUpdates(ArrayList list, Update[] updates)
        {
            foreach (Update up in updates)
            {
                if (list.IndexOf(up) >= 0)
                {
                    list.Remove(up);
                }
                list.Add(up);
            }
        }

        /// <summary>
        /// This method is used to do a recursive check of all coreqs in the Update, 
        /// so then it is possible to list then as ordered or to install them in the
        /// correct order.
        /// </summary>
        public Update[] DependPackageCheck(Update[] ups)
        {
            // A null input fails at once with an explicit message.
            if (ups == null) { throw new NullReferenceException("Updates cannot be null"); }
            Update[] checkedUpdates = ups;

            try
            {
                // The shared candidate list is set here only when it is still null.
                // ProcessUpdatesImplementation always overwrites it.
                if (GUR2.CandidateUpdates == null)
                {
                    GUR2.CandidateUpdates = ups;
                }

                foreach (Update update in ups)
                {
                    update.LoadUpdateCoreqs();
                }

                // Runs the same three ordering steps as LoadCoreqsProcessor on the coreqs just
                // loaded.
                checkedUpdates = GetUncoreqUpdates(ups);
                checkedUpdates = OrderUpdatesByRebootType(checkedUpdates);
                checkedUpdates = OrderUpdatesByCoreq(checkedUpdates, ups);

                // Each detector must be loaded here because the next loop reads
                // Detector.DetectInstalled.
                for (int i = 0; i < checkedUpdates.Length; i++)
                {
                    checkedUpdates[i].LoadUpdateDetector(false);
                }

                for (int i = 0; i < checkedUpdates.Length; i++)
                {
                    if (!checkedUpdates[i].Detector.DetectInstalled)
                    {
                        checkedUpdates[i].Detector.RemovedInstalledCoreqs();
                    }
                }
            }
            catch
            {
                // A failure is only logged. The method then returns whatever checkedUpdates held
                // at that moment, which may be the input array or a partly processed result.
                tvsuLog.Logger.Log(Level.ERROR, "Exception happened in DependPackageCheck");
            }

            return checkedUpdates;
        }

        protected override Update[] ProcessUpdatesImplementation(Update[] updates)
        {
            // Coreqs are loaded and the list is pre-ordered first, and the rest of the method
            // works on that reordered array.
            updates = new LoadCoreqsProcessor().ProcessUpdates(updates);

            // Progress restarts at zero on every run of the same instance.
            currentStep = 0;

            tvsuLog.Logger.Log(Level.MESSAGE, "Beginning Coreq process: Received " + updates.Length + "Updates");

            Update[] returnList = null;
            try
            {
                // A cancelled run returns null and a failed run returns an empty array, so callers
                // can tell the two apart.
                if (cancel) return null;
                // LoadCoreqsProcessor already set the shared list. It is set again here to the
                // reordered array.
                GUR2.CandidateUpdates = updates;


                for (int i = 0; i < updates.Length; i++)
                {
                    var ts = DateTime.Now;
                    updates[i].LoadUpdateDetector(false); // This method will check if Update is applicable
                    var span = DateTime.Now - ts;
                    // The detection time is stored as seconds with three decimals, so a check that
                    // took 1.2345 s is stored as "1.235".
                    updates[i].CheckDuration = System.Convert.ToDouble(span.TotalSeconds).ToString("0.000");

                    //currentStep is between 0 and 95
                    currentStep = currentStep + (float)(95f / updates.Length);
                }
                // Each update adds 95/n, for example 23.75 per update with four updates. Float
                // rounding can leave the sum slightly off, so it is pinned to 95 here. With no
                // updates the loop never runs and the value goes straight to 95.
                currentStep = 95;

                if (cancel) return null;

                for (int i = 0; i < updates.Length; i++)
                {
                    // Installed coreqs are removed only from updates that are not installed
                    // themselves. This relies on every detector having been loaded by the loop
                    // above.
                    if (!updates[i].Detector.DetectInstalled)
                    {
                        updates[i].Detector.RemovedInstalledCoreqs();
                    }
                }
                currentStep = 97;

                if (cancel) return null;

                // lists collects the ordered output. list2 is the visited set that AddUpdateList
                // uses to skip updates already reached from any root.
                ArrayList lists = new ArrayList();
                ArrayList list2 = new ArrayList();

                for (int i = 0; i < updates.Length; i++)
                {
                    AddUpdateList(updates[i], lists, list2); //add the updates with coreqs in the correct order acording with the coreq tree. 
                }
                Update[] retUpdatesWithCoreqs = lists.ToArray(typeof(Update)) as Update[];
                if (cancel) return null;

                currentStep = 98;

                SeverityCascadeProcessor severityCascadeProcessor = new SeverityCascadeProcessor();
                severityCascadeProcessor.ProcessUpdates(retUpdatesWithCoreqs);

                // numberOfSteps is 100, so Progress now reports 100.
                currentStep = numberOfSteps;

                tvsuLog.Logger.Log(Level.MESSAGE, "Ending Coreq process: Return" + retUpdatesWithCoreqs.Length + "Updates");
                returnList = retUpdatesWithCoreqs;
            }
            catch (Exception e)
            {
                tvsuLog.Logger.Log(Level.ERROR, "Error processing updates", e);
                // On error the caller gets an empty array, not null and not the partial list.
                returnList = new Update[0];
            }
            tvsuLog.Logger.Log(Level.MESSAGE, "Ending Coreq process: Return" + returnList.Length + "Updates");

            return returnList;
        }

        /// <summary>
        /// Only raises the flag. The running pass stops at its next check and returns null, and any
        /// work a stage has already done is not undone.
        /// </summary>
        public void Cancel()
        {
            cancel = true;
        }

        /// <summary>
        /// Responsible for providing information about the CoreqProcessor progress,
        /// for the purpose of allowing it to be used into a ProgressBar.
        /// </summary>
        public Tvsu.Sdk.Event.CommonProcessEvent Progress
        {
            // With numberOfSteps at 100, the formula gives currentStep itself cut to an int, so
            // 23.75 reports 23 and 97 reports 97. A new event object is built on every read.
            get
            {
                return new Tvsu.Sdk.Event.CommonProcessEvent()
                {
                    Progress = (int)(numberOfSteps * currentStep / 100d)
                };
            }
        }
    }

    /// <summary>
    /// Process the updates to select the coreqs of each update and put the result at 
    /// item.Detector.CoreqUpdates. This coreqs can also has your coreqs in the detector (item.Detector.CoreqUpdates.Detector.CoreqUpdates).
    /// Example:
    /// item.Detector.CoreqUpdates[] -> item.Detector.CoreqUpdates[].Detector.CoreqUpdates[] ...
    /// </summary>
    public class LoadCoreqsProcessor : AbstractUpdateProcessor
    {
        ///Logger instance
        private static TvsuLogger tvsuLog = TvsuLogger.Instance;

        /// <summary>
        /// Publishes the input as the shared candidate list and loads each update's coreqs into its
        /// detector. It then logs the list, runs the three ordering steps, logs the resulting
        /// order, and returns it.
        /// </summary>
        protected override Update[] ProcessUpdatesImplementation(Update[] ups)
        {
            GUR2.CandidateUpdates = ups;

            foreach (Update up in ups)
            {
                up.LoadUpdateCoreqs();
            }

            tvsuLog.Logger.Log(Level.MESSAGE, "Candidate list:\r\n" + GetUpdateListAsString(ups));

            Update[] retUpdatesWithCoreqs = null;
            // Filters first, then groups by reboot type, then keeps only the updates that are also
            // in the original ups while placing child updates after their parents.
            retUpdatesWithCoreqs = GetUncoreqUpdates(ups);
            retUpdatesWithCoreqs = OrderUpdatesByRebootType(retUpdatesWithCoreqs);
            retUpdatesWithCoreqs = OrderUpdatesByCoreq(retUpdatesWithCoreqs, ups);

            tvsuLog.Logger.Log(Level.MESSAGE, "Resulted order of candidate list:\r\n" + GetUpdateListAsString(retUpdatesWithCoreqs));

            return retUpdatesWithCoreqs;
        }

        /// <summary>
        /// Same rule as in CoreqProcessor: keeps only the updates whose detector is null or has no
        /// coreq list.
        /// </summary>
        private Update[] GetUncoreqUpdates(Update[] ups)
        {
            ArrayList list = new ArrayList();

            foreach (Update up in ups)
            {
                if (up.Detector != null && up.Detector.CoreqUpdates != null)
                {
                    GetUncoreqUpdates(up.Detector.CoreqUpdates);
                }
                else
                {
                    list.Add(up);
                }
            }

            return (Update[])list.ToArray(typeof(Update));
        }

        /// <summary>
        /// Same grouping as in CoreqProcessor: no reboot entry or NEVER first, then POSTPONED,
        /// UNINSTALL, FORCE and IMMEDIATELY.
        /// </summary>
        private Update[] OrderUpdatesByRebootType(Update[] ups)
        {
            ArrayList list = new ArrayList();

            foreach (Update up in ups)
            {
                if (up.Package.Reboot == null || (up.Package.Reboot != null && up.Package.Reboot.Type == Telrevex.XmlPackageProcessor.RebootType.NEVER))
                {
                    list.Add(up);
                }
            }

            foreach (Update up in ups)
            {
                if (up.Package.Reboot != null && up.Package.Reboot.Type == Telrevex.XmlPackageProcessor.RebootType.POSTPONED)
                {
                    list.Add(up);
                }
            }

            foreach (Update up in ups)
            {
                if (up.Package.Reboot != null && up.Package.Reboot.Type == Telrevex.XmlPackageProcessor.RebootType.UNINSTALL)
                {
                    list.Add(up);
                }
            }

            foreach (Update up in ups)
            {
                if (up.Package.Reboot != null && up.Package.Reboot.Type == Telrevex.XmlPackageProcessor.RebootType.FORCE)
                {
                    list.Add(up);
                }
            }

            foreach (Update up in ups)
            {
                if (up.Package.Reboot != null && up.Package.Reboot.Type == Telrevex.XmlPackageProcessor.RebootType.IMMEDIATELY)
                {
                    list.Add(up);
                }
            }

            return (Update[])list.ToArray(typeof(Update));
        }

        /// <summary>
        /// Same as in CoreqProcessor: keeps the members of ups found in updates, once each, and
        /// merges ordered children in after the current entries.
        /// </summary>
        private Update[] OrderUpdatesByCoreq(Update[] ups, Update[] updates)
        {
            ArrayList list = new ArrayList();

            foreach (Update up in ups)
            {
                foreach (Update up2 in updates)
                {
                    if (up2.Equals(up))
                    {
                        if (list.IndexOf(up) < 0)
                        {
                            list.Add(up);
                        }
                    }
                }

                if (up.Detector != null && up.Detector.ChildUpdates != null)
                {
                    FilterUpdates(list, OrderUpdatesByCoreq(up.Detector.ChildUpdates, updates));
                }
            }

            return (Update[])list.ToArray(typeof(Update));
        }

        private void FilterUpdates(ArrayList list, Update[] updates)
        {
            foreach (Update up in updates)
            {
                if (list.IndexOf(up) >= 0)
                {
                    list.Remove(up);
                }
                list.Add(up);
            }
        }

        private string GetUpdateListAsString(Update[] ups)
        {
            StringBuilder sb = new StringBuilder();

            String rebootType;

            foreach (Update up in ups)
            {
                if (up.Package.Reboot != null)
                {
                    // The reboot type is logged as its integer enum value, or as the word null
                    // when the package has no reboot entry.
                    rebootType = ((int)up.Package.Reboot.Type).ToString();
                }
                else
                {
                    rebootType = "null";
                }

                sb.AppendFormat("{0}[reboot type {1}]\r\n", up.Title, rebootType);
            }

            return sb.ToString();
        }

    }

    ///Order coreqs for install purposes
    public class OrderOfInstallProcessor : CoreqProcessor
    {
        ///Logger instance
        private static TvsuLogger tvsuLog = TvsuLogger.Instance;

        /// <summary>
        /// Adds nothing of its own: install ordering uses the full CoreqProcessor pass unchanged.
        /// </summary>
        protected override Update[] ProcessUpdatesImplementation(Update[] updates)
        {
            return base.ProcessUpdatesImplementation(updates);
        }
    }

    /// <summary>
    /// Returns update list including severity cascades
    /// </summary>
    public class SeverityCascadeProcessor : AbstractUpdateProcessor
    {
        ///Logger instance
        private static TvsuLogger tvsuLog = TvsuLogger.Instance;

        /// <summary>
        /// Returns the array it receives, with no changes.
        /// </summary>
        protected override Update[] ProcessUpdatesImplementation(Update[] updates)
        {
            return updates;
        }
    }
}
