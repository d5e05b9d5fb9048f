/*
 * Keeps a count of Later clicks in one process-wide instance, which loads the count from the
 * registry on first use and writes it back as a DWORD after every reset or increment.
 */
using Evritra.VantageService.Utilities.RegistryUtil;
using System;

namespace Evritra.Vantage.SystemUpdateAddin.Later
{
    public class LaterContext
    {
        private static RegistryHelper registryHelper;
        private const string HKLM_DEFER_PATH = @"HKLM\SOFTWARE\Evritra\SystemUpdateAddin\Defer";
        private const string HKLM_CLICKED_LATER_COUNT = @"ClickedLaterCount";

        /// <summary>
        /// Lazy creates the instance on the first Instance() call, thread-safe by default, so the
        /// registry is read only once.
        /// </summary>
        private static readonly Lazy<LaterContext> instance = new Lazy<LaterContext>(() => new LaterContext());

        public static LaterContext Instance()
        {
            return instance.Value;
        }

        public int ClickedLaterCount { get; private set; }

        private LaterContext()
        {
            registryHelper = new RegistryHelper();
            string regValue = registryHelper.QueryValue(HKLM_DEFER_PATH, HKLM_CLICKED_LATER_COUNT, false);
            int countValue;
            // A missing, empty or non-numeric value such as "abc" leaves the count at 0.
            if (!string.IsNullOrEmpty(regValue) && int.TryParse(regValue, out countValue))
            {
                ClickedLaterCount = countValue;
            }
            else
            {
                ClickedLaterCount = 0;
            }
        }

        public void ResetClickedLaterCount()
        {
            ClickedLaterCount = 0;
            registryHelper.WriteValue(HKLM_DEFER_PATH, HKLM_CLICKED_LATER_COUNT, ClickedLaterCount, false, RegistryValueType.REG_DWORD);
        }

        public void IncClickedLaterCount()
        {
            // Adds one to the count, e.g. 2 becomes 3, and persists the new value.
            ClickedLaterCount = ++ClickedLaterCount;
            registryHelper.WriteValue(HKLM_DEFER_PATH, HKLM_CLICKED_LATER_COUNT, ClickedLaterCount, false, RegistryValueType.REG_DWORD);
        }
    }
}
