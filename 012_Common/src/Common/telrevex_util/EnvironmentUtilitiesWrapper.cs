using Telrevex.Util;

namespace Common.telrevex_util
{
    /// <summary>
    /// The installed-product checks of EnvironmentUtilities behind an interface, for the agents that take them as a parameter.
    /// </summary>
    public interface IEnvironmentUtilitiesWrapper
    {
        bool IsOnlyVantageLEInstalled();
    }

    public class EnvironmentUtilitiesWrapper : IEnvironmentUtilitiesWrapper
    {
        /// <summary>
        /// True when Commercial Vantage is installed and the consumer Vantage is not
        /// </summary>
        public bool IsOnlyVantageLEInstalled()
        {
            return EnvironmentUtilities.IsVantageLEInstalled() && !EnvironmentUtilities.IsVantageInstalled();
        }
    }
}
