/*
 * Configuration element for one CRL distribution point. It holds a required url that doubles as
 * the collection key, optional credentials, the time of the last update and a nested update policy
 * element.
 */
using System;
using System.Configuration;

namespace Customs.BravaRia.Configuration
{
    /// <summary>
    /// Точка распространения CRL: адрес (http или ftp), учётные данные, политика обновления
    /// и время последнего обновления.
    /// </summary>
    public class CrlDistributionPointConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("url", IsRequired = true, IsKey = true)]
        public string Url
        {
            get { return (string) this["url"]; }
            set { this["url"] = value; }
        }

        /// <summary>
        /// Login and password are optional; the tests set them for an ftp point and leave them null
        /// for http ones.
        /// </summary>
        [ConfigurationProperty("login")]
        public string Login
        {
            get { return (string) this["login"]; }
            set { this["login"] = value; }
        }

        [ConfigurationProperty("password")]
        public string Password
        {
            get { return (string) this["password"]; }
            set { this["password"] = value; }
        }

        /// <summary>
        /// Время последнего обновления; хранится в конфигурации пользователя.
        /// </summary>
        [ConfigurationProperty("updated")]
        public DateTime Updated
        {
            // The tests read this value from the user configuration after a download, where it
            // must lie between the call's start and end.
            get { return (DateTime) this["updated"]; }
            set { this["updated"] = value; }
        }

        /// <summary>
        /// Getter only: the configuration system creates the nested element, so callers change its
        /// fields in place, as the tests do with CrlUpdatePolicy.Interval.
        /// </summary>
        [ConfigurationProperty("crlUpdatePolicy")]
        public CrlUpdatePolicyConfigurationElement CrlUpdatePolicy
        {
            get { return (CrlUpdatePolicyConfigurationElement) this["crlUpdatePolicy"]; }
        }
    }
}
