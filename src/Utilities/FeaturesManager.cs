using System.Collections.Generic;

namespace EcuSimulator.Utilities
{
    /// <summary>
    /// Manages the availability status of any compatabile hardware features. This is updated upon connecting to a firmware.
    /// </summary>
    public static class FeaturesManager
    {
        /// <summary>
        /// A Dictionary with key-value pair of a feature type and its status.
        /// </summary>
        public static Dictionary<FeatureType, bool> FeaturesList = new Dictionary<FeatureType, bool>();

        /// <summary>
        /// Features the firmware never reported read as unavailable; on a miss, TryGetValue
        /// overwrites the initial true with false.
        /// </summary>
        public static bool GetStatus(FeatureType type)
        {
            bool status = true;
            if (!FeaturesList.TryGetValue(type, out status))
                return false;
            else
                return status;
        }

        /// <summary>
        /// Overwrites an existing entry, so a repeated report replaces the earlier status instead
        /// of throwing.
        /// </summary>
        public static void AddFeature(FeatureType type, bool status)
        {
            FeaturesList[type] = status;
        }
    }
}
