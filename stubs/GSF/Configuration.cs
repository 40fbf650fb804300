// Stand-in for GSF.Configuration: categorized settings read from the running application's own
// config file (Web.config under ASP.NET), <categorizedSettings><CATEGORY><add name value /></...>.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace GSF.Configuration
{
    public class ConfigurationFile
    {
        public static ConfigurationFile Current { get; } = new ConfigurationFile();

        public CategorizedSettingsSection Settings { get; } = new CategorizedSettingsSection();
    }

    public class CategorizedSettingsSection
    {
        private readonly ConcurrentDictionary<string, CategorizedSettingsElementCollection> m_categories = new ConcurrentDictionary<string, CategorizedSettingsElementCollection>();

        public CategorizedSettingsElementCollection this[string name] => m_categories.GetOrAdd(name, category => new CategorizedSettingsElementCollection(category));
    }

    public class CategorizedSettingsElementCollection
    {
        private readonly ConcurrentDictionary<string, CategorizedSettingsElement> m_elements = new ConcurrentDictionary<string, CategorizedSettingsElement>();

        public CategorizedSettingsElementCollection(string category)
        {
            XDocument config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);

            foreach (XElement add in config.Root.Elements("categorizedSettings").Elements(category).Elements("add"))
                m_elements[(string)add.Attribute("name")] = new CategorizedSettingsElement((string)add.Attribute("value"));
        }

        public CategorizedSettingsElement this[string name] => m_elements[name];

        // The default is registered only when the name is absent.
        public void Add(string name, object value, string description) => m_elements.GetOrAdd(name, key => new CategorizedSettingsElement(Convert.ToString(value, CultureInfo.InvariantCulture)));
    }

    public class CategorizedSettingsElement
    {
        public CategorizedSettingsElement(string value) => Value = value;

        public string Value { get; }

        public T ValueAs<T>(T defaultValue) => string.IsNullOrEmpty(Value) ? defaultValue : (T)Convert.ChangeType(Value, typeof(T), CultureInfo.InvariantCulture);
    }
}
