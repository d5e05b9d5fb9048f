/*
 * Lazily runs egather scans through one shared EgatherExecutor and caches their parsers in static
 * fields, so callers anywhere in the process reuse one result per scan kind. Every accessor
 * funnels into GetEgatherParser, which holds a single lock for the whole scan; concurrent callers
 * of any kind wait for a running scan rather than starting their own. The complete and
 * after-install kinds share one cache slot and the bFullExecuted flag, and minimal and
 * all-hardware-id each have their own slot. One-hardware-id and firmware rerun on every call, and
 * InvalidateEgather clears the cached slots so the next request scans again.
 */
using System;
using Telrevex.Util.Log;
using Tvsu.Egather;
using Tvsu.Util;
using Tvsu.Util.Log;

namespace Tvsu.Egather
{
    public class EgatherManager
    {
        /// <summary>
        /// Created in the static constructor and kept for the life of the process.
        /// </summary>
        private static EgatherExecutor eExecutor = null;
        /// <summary>
        /// Holds whichever of the complete or after-install scans ran last, since both kinds read
        /// and write this one slot.
        /// </summary>
        private static EgatherParser eParser = null;
        private static EgatherParser eParserMinimal = null;
        private static EgatherParser eParserAllHardwareId = null;
        /// <summary>
        /// Replaced on every one-hardware-id call and never returned as a cached value.
        /// </summary>
        private static EgatherParser eParserOneHardwareId = null;
        private static TvsuLogger logger = TvsuLogger.Instance;

        /// <summary>
        /// Guards all the cache fields and serializes every scan, including the uncached ones.
        /// </summary>
        private static object completeLock = new object();

        private const string EGATHER_COMPLETE = "COMPLETE";
        private const string EGATHER_MINIMAL = "MINIMAL";
        private const string EGATHER_AFTER_INSTALL = "AFTERINSTALL";
        private const string EGATHER_ALL_HARDWAREID = "ALLHARDWAREID";
        private const string EGATHER_ONE_HARDWAREID = "ONEHARDWAREID";
        private const string EGATHER_FIRMWARE = "FIRMWARE";
        /// <summary>
        /// Set after the first complete or after-install scan and never cleared here; from then on,
        /// eParser being null alone decides whether those kinds rescan.
        /// </summary>
        private static bool bFullExecuted = false;

        static EgatherManager()
        {
            eExecutor = new EgatherExecutor();
            eParser = null;
            eParserMinimal = null;
        }


        public static EgatherParser Egather
        {
            get
            {
                return GetEgatherParser(EGATHER_COMPLETE);
            }
        }

        public static EgatherParser EgatherMinimal
        {
            get
            {
                return GetEgatherParser(EGATHER_MINIMAL);
            }
        }

        public static EgatherParser EgatherAfterInstall
        {
            get
            {
                return GetEgatherParser(EGATHER_AFTER_INSTALL);
            }
        }

        public static EgatherParser EgatherAllHardwareId
        {
            get
            {
                return GetEgatherParser(EGATHER_ALL_HARDWAREID);
            }
        }

        public static EgatherParser EgatherFirmware
        {
            get
            {
                return GetEgatherParser(EGATHER_FIRMWARE);
            }
        }

        public static EgatherParser EgatherOneHardwareId(string hardwareId)
        {
            return GetEgatherParser(EGATHER_ONE_HARDWAREID, hardwareId);
        }
        /// <param name="type">Egather type, one of COMPLETE,MINIMAL,AFTERINSTALL, ALLHARDWAREID, ONEHARDWAREID, FIRMWARE</param>
        private static EgatherParser GetEgatherParser(string type, string hardwareId = null)
        {
            EgatherParser ret = null;
            lock (completeLock)
            {
                if (eExecutor == null)
                {
                    eExecutor = new EgatherExecutor();
                }

                try
                {
                    switch (type)
                    {
                        case EGATHER_COMPLETE:
                            // A failed scan throws before eParser and bFullExecuted are set, so
                            // the next call tries again.
                            if (eParser == null || bFullExecuted == false)
                            {
                                logger.Logger.Log(Level.DEBUG, "Running egather complete start.....");
                                ret = eParser = eExecutor.ExecuteEgatherComplete();
                                logger.Logger.Log(Level.DEBUG, "Running egather complete end.....");
                                bFullExecuted = true;
                            }
                            else
                            {
                                return eParser;
                            }
                            break;
                        case EGATHER_MINIMAL:
                            if (eParserMinimal != null)
                            {
                                return eParserMinimal;
                            }
                            else
                            {
                                logger.Logger.Log(Level.DEBUG, "Running egather minimal start.....");
                                ret = eParserMinimal = eExecutor.ExecuteEgatherMinimal();
                                logger.Logger.Log(Level.DEBUG, "Running egather minimal end.....");
                            }
                            break;
                        case EGATHER_AFTER_INSTALL:
                            if (eParser == null || bFullExecuted == false)
                            {
                                logger.Logger.Log(Level.DEBUG, "Running egather after install start.....");
                                ret = eParser = eExecutor.ExecuteEgatherAfterInstall();
                                logger.Logger.Log(Level.DEBUG, "Running egather after install end.....");
                                bFullExecuted = true;
                            }
                            else
                            {
                                return eParser;
                            }
                            break;
                        case EGATHER_ALL_HARDWAREID:
                            if (eParserAllHardwareId != null)
                            {
                                return eParserAllHardwareId;
                            }
                            else
                            {
                                logger.Logger.Log(Level.DEBUG, "Running egather all hardwareid start.....");
                                ret = eParserAllHardwareId = eExecutor.ExecuteEgatherAllHardwareId();
                                logger.Logger.Log(Level.DEBUG, "Running egather all hardwareid end.....");
                            }
                            break;
                        case EGATHER_ONE_HARDWAREID:
                            // No reuse here: each call scans for the given id, and every id writes
                            // to the same output file name.
                            eParserOneHardwareId = null;
                            logger.Logger.Log(Level.DEBUG, string.Format("Running egather hardwareid {0} start.....", hardwareId));
                            ret = eParserOneHardwareId = eExecutor.ExecuteEgatherOneHardwareId(hardwareId);
                            logger.Logger.Log(Level.DEBUG, string.Format("Running egather hardwareid {0} end.....", hardwareId));
                            break;
                        case EGATHER_FIRMWARE:
                            logger.Logger.Log(Level.DEBUG, "Running egather firmware start.....");
                            // Firmware results are not stored, so each read runs a new scan.
                            ret = eExecutor.ExecuteEgatherFirmware();
                            logger.Logger.Log(Level.DEBUG, "Running egather firmware end.....");
                            break;
                        // Any unrecognized type string behaves exactly like COMPLETE.
                        default:
                            if (eParser == null || bFullExecuted == false)
                            {
                                logger.Logger.Log(Level.DEBUG, "Running egather complete start.....");
                                ret = eParser = eExecutor.ExecuteEgatherComplete();
                                logger.Logger.Log(Level.DEBUG, "Running egather complete end.....");
                                bFullExecuted = true;
                            }
                            else
                            {
                                return eParser;
                            }
                            break;
                    }
                    
                }
                catch (Exception e)
                {
                    // Logged and rethrown, so callers see the executor's exception; the lock is
                    // released as the throw leaves the lock block.
                    logger.Logger.Log(Level.INFO, "Unable to execute egather");
                    throw e;
                }
                // Reached only after a fresh scan, because cache hits return from inside the
                // switch.
                return ret;
            }
        }
        

        /// <summary>
        /// Clears the complete, minimal and all-hardware-id caches under the same lock, so it waits
        /// for any running scan. The one-hardware-id slot is left alone because each call replaces
        /// it anyway, and firmware has no slot.
        /// </summary>
        public static void InvalidateEgather()
        {
            lock (completeLock)
            {
                if (eParser != null)
                {
                    eParser = null;
                }
                if (eParserMinimal != null)
                {
                    eParserMinimal = null;
                }
                if (eParserAllHardwareId != null)
                {
                    eParserAllHardwareId = null;
                }
            }
        }
    }
}
