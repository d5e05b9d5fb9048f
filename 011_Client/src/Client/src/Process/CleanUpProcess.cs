/*
 * Reduces the session's updates to one update per package name before the next process runs. For a
 * repeated name it keeps the higher version, and for equal versions it decides by repository type
 * and deferred or declined status. The real work happens in PostProcess, which writes the filtered
 * list to the session's UpdateResponse. Start and Cancel do nothing, and PreProcess only records
 * the current sub-phase.
 */
using System.Collections;
using System;
using Tvsu.Beans;
using Tvsu.Util.Log;
using Tvsu.Sdk.Event;
using Tvsu.Gur;
using Telrevex.Util;

namespace Tvsu.Engine.Process
{
    public class CleanUpProcess : AbstractProcess
    {
        private const string PROCESS_NAME = "CleanUpProcess";
        /// <summary>
        /// Instance field rather than a constant; both progress and GroupProcessName report it.
        /// </summary>
        private string GROUPPROCESSNAME = "HelpCenterGroup";

        public CleanUpProcess() { }

        /// <summary>
        /// Each read builds a new event carrying only the two names, so its Progress keeps the
        /// event type's default.
        /// </summary>
        public override IEvent progress
        {
            get
            {
                IEvent ev = new CommonProcessEvent();
                ev.ProcessName = processName;
                ev.GroupProcessName = GROUPPROCESSNAME;
                return ev;
            }
        }

        public override string processName
        {
            get
            {
                return PROCESS_NAME;
            }
        }

        public override string GroupProcessName
        {
            get
            {
                return GROUPPROCESSNAME;
            }
        }

        public override void PreProcess()
        {
            Tvsu.Util.KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(Tvsu.Util.UpdateSubPhase.RemovingDuplicatePackages);
        }

        public override void PostProcess()
        {
            // If filtering throws, UpdateResponse is set to null instead of a partial list.
            session.UpdateResponse = RemoveLowVersionUpdates(session.UpdateRequest);
        }

        public override void Start() { }

        public override void Cancel() { }

        /// <summary>
        /// Keys a Hashtable by lower-cased package name, and the last update stored under a key
        /// wins. The returned array follows Hashtable order, not the input order. Null entries are
        /// skipped.
        /// </summary>
        private IList RemoveLowVersionUpdates(IList update)
        {
            try
            {
                Hashtable table = new Hashtable();

                int size = update.Count;
                for (int index = 0; index < size; index++)
                {
                    Tvsu.Beans.Update up = (Tvsu.Beans.Update)update[index];
                    if (up == null)
                    {
                        continue;
                    }

                    // Lower-casing makes names such as "Driver" and "driver" count as the same
                    // package.
                    string packName = up.Package.Name.ToLower();
                    if (table.ContainsKey(packName))
                    {
                        Tvsu.Beans.Update upInList = (Tvsu.Beans.Update)table[packName];
                        System.Console.WriteLine(upInList.Package.Version);
                        // Equal versions are detected by a case-insensitive invariant-culture
                        // comparison.
                        if (String.Compare(upInList.Package.Version, up.Package.Version, true /* ignore case */, System.Globalization.CultureInfo.InvariantCulture) == 0)
                        {
                            // The newcomer replaces the kept update when it has a higher
                            // RepositoryType and the kept one is neither deferred nor declined, or
                            // whenever the newcomer itself is deferred or declined.
                            if ((up.RepositoryType > upInList.RepositoryType
                                && upInList.Status != UpdateStatus.DEFERRED
                                && upInList.Status != UpdateStatus.DECLINED)
                                || up.Status == UpdateStatus.DEFERRED
                                || up.Status == UpdateStatus.DECLINED)
                            {
                                table[packName] = up;
                            }
                        }
                        else if (!LevelVersionParser.parseVersion(up.Package.Version + "^", upInList.Package.Version))
                        {
                            table[packName] = up;
                        }
                    }
                    else
                    {
                        table.Add(packName, up);
                    }
                }

                object[] values = new Object[table.Count];
                table.Values.CopyTo(values, 0);

                return values;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
