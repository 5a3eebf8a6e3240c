/*
 * Nested update policy of a distribution point, saying whether its CRL is refreshed and how often.
 */
using System.Configuration;

namespace Customs.BravaRia.Configuration
{
    /// <summary>
    /// Политика обновления CRL: признак и интервал обновления в минутах.
    /// </summary>
    public class CrlUpdatePolicyConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("enabled", DefaultValue = true)]
        public bool Enabled
        {
            get { return (bool) this["enabled"]; }
            set { this["enabled"] = value; }
        }

        /// <summary>
        /// The default 1440 minutes is 24 × 60, one day; the tests shorten it to 60 or 30.
        /// </summary>
        [ConfigurationProperty("interval", DefaultValue = 1440)]
        public int Interval
        {
            get { return (int) this["interval"]; }
            set { this["interval"] = value; }
        }
    }
}
