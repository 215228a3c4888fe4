/*
 * Loads one shared XML settings document from a file path with Initialize, then answers password
 * lookups from it. Until Initialize runs, the document is empty, so every lookup returns the
 * caller's default.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace ElredorEPLibrary
{
    // Reads the batch facility's XML settings: <password key="LOGIN">PASSWORD</password> entries.
    public class ConfigurationManager
    {
        private static readonly ConfigurationManager instance = new ConfigurationManager();
        private XDocument settings = new XDocument();

        public static ConfigurationManager Instance
        {
            get
            {
                return ConfigurationManager.instance;
            }
        }

        public void Initialize(string path)
        {
            this.settings = XDocument.Load(path);
        }

        public String PasswordForKey(string key, string defaultValue)
        {
            // With duplicate keys, the first entry in document order wins. An entry with no key
            // attribute never matches a non-null key.
            XElement entry = this.settings.Descendants("password").FirstOrDefault(e => (string)e.Attribute("key") == key);
            return (entry != null ? entry.Value : defaultValue);
        }
    }
}
