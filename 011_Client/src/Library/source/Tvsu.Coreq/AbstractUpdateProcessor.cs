/*
 * Runs a fixed pipeline over a batch of updates before a subclass handles them. ProcessUpdates
 * first rejects a null array. It then drops packages that need a delayed reboot when the installed
 * UAP version is at or below a set threshold. Finally it passes what remains to
 * ProcessUpdatesImplementation. Subclasses supply only that last step, and ProcessUpdates hands
 * them the already-filtered array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Tvsu.Beans;
using Tvsu.Coreq;
using Tvsu.Environment;
using Tvsu.Util.Log;
using Telrevex.Util.Log;

namespace Tvsu.Coreq
{
    public abstract class AbstractUpdateProcessor
    {

        /// <summary>
        /// One static logger is shared by every processor instance; the filter writes each dropped
        /// update id through it.
        /// </summary>
        private static TvsuLogger tvsuLog = TvsuLogger.Instance;

        /// <summary>
        /// Receives the array only after the null check and the reboot filter. Whatever it returns
        /// goes back to the caller of ProcessUpdates unchanged.
        /// </summary>
        protected abstract Update[] ProcessUpdatesImplementation(Update[] updates);

        private void ValidateArguments(Update[] updates)
        {
            if (updates == null)
            {
                // A null array stops the pipeline here, before the version lookup runs and before
                // the subclass is reached.
                throw new NullReferenceException("Updates cannot be null");
            }
        }

        public Update[] ProcessUpdates(Update[] updates)
        {
            ValidateArguments(updates);
            // Filtering must run before the subclass step, or dropped packages would still be
            // processed.
            updates = FilterRebootDelayedIfVantageNotSupport(updates);
            return ProcessUpdatesImplementation(updates);
        }

        /// <summary>
        /// Filter out all the updates which has Reboot Type as "Delayed" if Vantage version <= 4.13.153.0. Previous Vantage not support 
        /// Reboot Type "Delayed", causing Vantage hanging during installation.
        /// </summary>
        /// <param name="ups"></param>
        /// <returns></returns>
        private Update[] FilterRebootDelayedIfVantageNotSupport(Update[] ups)
        {
            string vantageVersion = string.Empty;
            // Starts as the input, so an empty version, a newer version or any exception inside
            // the try all return the original array untouched.
            Update[] validUpdates = ups;

            try
            {
                vantageVersion = EnvironmentManager.CurrentUapVersion;

                if (!string.IsNullOrEmpty(vantageVersion) && Version.Parse(vantageVersion.Replace(",", ".")).CompareTo(Version.Parse("4.13.153.0")) <= 0)
                {
                    tvsuLog.Logger.Log(Level.INFO, "Vantage not support reboot delayed packages, below updates are ignored:\r\n");
                    List<Update> ignoredReboot = new List<Update>();

                    foreach (var up in ups)
                    {
                        // Null entries are skipped in this pass. A null Package or Reboot on a
                        // non-null entry throws and abandons the whole filter.
                        if (up != null && up.Package.Reboot.Type == Telrevex.XmlPackageProcessor.RebootType.Delayed)
                        {
                            ignoredReboot.Add(up);
                            tvsuLog.Logger.Log(Level.INFO, up.Id + " is ignored due to Vantage not support reboot delayed packages");

                            // Children of a dropped parent are dropped too, whatever their own
                            // reboot type.
                            if (up.Detector != null && up.Detector.ChildUpdates != null)
                            {
                                foreach (var child in up.Detector.ChildUpdates)
                                {
                                    ignoredReboot.Add(child);
                                    tvsuLog.Logger.Log(Level.INFO, child.Id + " is ignored due to Vantage not support reboot delayed packages");
                                }
                            }

                        }
                    }

                    // The second pass keeps the survivors in their original order.
                    var rebootValidUpdates = new List<Update>();

                    foreach (var up in ups)
                    {
                        // Membership uses Update's own equality. The lookup is a linear scan of
                        // the ignored list for each input entry.
                        if (!ignoredReboot.Contains(up))
                        {
                            rebootValidUpdates.Add(up);
                        }
                    }

                    validUpdates = rebootValidUpdates.ToArray();
                }
            }
            catch (Exception)
            {
            }

            // When anything in the try threw, validUpdates still holds the input, because the
            // catch neither logs nor rethrows.
            return validUpdates;
        }

    }


}
