/*
 * Keeps the list of installed modules in an XML file in the data folder. The list is loaded once
 * into the shared Me instance when the class is first used and written back whole after every
 * register or unregister.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace BxServiceBroker
{
    /// <summary>
    /// The broker's own settings: BrokerConfiguration.xml in the data folder.
    /// </summary>
    public class BrokerConfiguration
    {
        /// <summary>
        /// The broker's data folder, which also holds the installed modules.
        /// </summary>
        public static readonly string DATAFOLDER = BxServiceLib.Base.Util.GetCommonApplicationDataPath(@"BX\BX Service Broker", true);
        protected static readonly string FILENAME = Path.Combine(DATAFOLDER, "BrokerConfiguration.xml");

        /// <summary>
        /// Static initializers run in textual order, so FILENAME is set before Load runs; moving
        /// this line above it would make Load see null.
        /// </summary>
        public static BrokerConfiguration Me { get; } = Load();

        public List<string> ModuleList { get; set; } = new List<string>();

        protected static BrokerConfiguration Load()
        {
            if (!File.Exists(FILENAME)) return new BrokerConfiguration();
            using (Stream s = File.OpenRead(FILENAME))
            {
                return (BrokerConfiguration)new XmlSerializer(typeof(BrokerConfiguration)).Deserialize(s);
            }
        }

        protected void Save()
        {
            using (Stream s = File.Create(FILENAME))
            {
                new XmlSerializer(typeof(BrokerConfiguration)).Serialize(s, this);
            }
        }

        public void RegisterInstalledModule(string module)
        {
            // Registering a module that is already listed adds no duplicate but still rewrites the
            // file.
            if (!ModuleList.Contains(module)) ModuleList.Add(module);
            Save();
        }

        public void UnregisterInstalledModule(string module)
        {
            ModuleList.Remove(module);
            Save();
        }
    }
}
