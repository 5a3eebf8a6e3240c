/*
 * Collection of CRL distribution point elements, keyed by each element's Url. The url string is
 * therefore both the lookup key and the identity used when adding.
 */
using System.Configuration;

namespace Customs.BravaRia.Configuration
{
    /// <summary>
    /// Коллекция точек распространения CRL с ключом Url.
    /// </summary>
    public class CrlDistributionPointConfiguationElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new CrlDistributionPointConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((CrlDistributionPointConfigurationElement) element).Url;
        }

        public new CrlDistributionPointConfigurationElement this[string url]
        {
            // The tests rely on an absent url giving null here.
            get { return (CrlDistributionPointConfigurationElement) BaseGet(url); }
        }

        public void Add(CrlDistributionPointConfigurationElement element)
        {
            // BaseAdd keys the element through GetElementKey, so Url must be set before Add is
            // called.
            BaseAdd(element);
        }
    }
}
