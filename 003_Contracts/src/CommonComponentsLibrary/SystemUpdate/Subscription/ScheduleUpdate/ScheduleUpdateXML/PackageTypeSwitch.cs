/*
 * Holds a two-flag switch for one package category and turns it into a schedule value. SameAs
 * compares both flags, and ToScheduleItemValue picks one of four strings from the on/active
 * combination.
 */
namespace Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML
{
    public class PackageTypeSwitch
    {
        public bool IsSwitchOn { get; set; }
        public bool IsSwitchActive { get; set; }

        public bool SameAs(PackageTypeSwitch packageTypeSwitch)
        {
            // A null argument is never the same.
            return packageTypeSwitch != null
                && IsSwitchOn == packageTypeSwitch.IsSwitchOn
                && IsSwitchActive == packageTypeSwitch.IsSwitchActive;
        }

        public string ToScheduleItemValue()
        {
            string enumval;

            if (IsSwitchOn)
            {
                enumval = IsSwitchActive ? "ON" : "OnAndInactive";
            }
            else
            {
                enumval = IsSwitchActive ? "OFF" : "OffAndInactive";
            }

            return enumval;
        }
    }
}
