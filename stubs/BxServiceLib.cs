// Stand-in for the maker's BxServiceLib, which can't be had here: the machine-wide data folder and
// the service configuration file, with only the members that the broker calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace BxServiceLib.Base
{
    public static class Util
    {
        public static string GetCommonApplicationDataPath(string subdir, bool create)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), subdir.Replace('\\', Path.DirectorySeparatorChar));
            if (create) Directory.CreateDirectory(path);
            return path;
        }
    }
}

namespace BxServiceLib.Configuration
{
    public class Parameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class DatabaseEntry
    {
        public string DatabaseName { get; set; }
        public string SAPUsername { get; set; }
        public string SQLUser { get; set; }
        public string Server { get; set; }
        public string CompanyName { get; set; }

        public static Dictionary<string, DatabaseEntry> FromList(List<DatabaseEntry> list)
        {
            return list.ToDictionary(de => de.DatabaseName);
        }
    }

    public class ServiceEntry
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string DefaultDatabase { get; set; }
        public List<DatabaseEntry> Databases { get; set; }
    }

    public class ServiceConfiguration
    {
        public List<Parameter> GlobalParameters { get; set; }
        public List<ServiceEntry> Services { get; set; }
    }

    public class BxServiceConfigurationManager
    {
        public ServiceConfiguration ServiceConfig { get; private set; }

        public BxServiceConfigurationManager(string path)
        {
            using (Stream s = File.OpenRead(path))
            {
                ServiceConfig = (ServiceConfiguration)new XmlSerializer(typeof(ServiceConfiguration)).Deserialize(s);
            }
        }

        public ServiceEntry GetConfigurationForService(string id)
        {
            return ServiceConfig.Services.Find(se => se.ID == id);
        }

        public List<DatabaseEntry> GetDatabasesForService(string id)
        {
            return GetConfigurationForService(id).Databases;
        }
    }
}
