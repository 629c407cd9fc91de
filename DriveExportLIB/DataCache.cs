using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace DriveExportLIB
{
    /// <summary>
    /// Key/value entries with an expiry, kept in a file in the given folder, protected (DPAPI,
    /// Base64) like the config's secret.
    /// </summary>
    public class DataCache
    {
        const string CACHE_FILENAME = "DriveExport_cache.dat";

        public class CacheEntry
        {
            public string Key { get; set; }
            public string Value { get; set; }
            public DateTime ExpirationDT { get; set; }
        }

        public List<CacheEntry> Entries { get; set; } = new List<CacheEntry>();

        public static DataCache LoadFromFile(string folder)
        {
            string fileName = Path.Combine(folder, CACHE_FILENAME);
            if (!File.Exists(fileName)) return new DataCache();

            byte[] xml = ProtectedData.Unprotect(Convert.FromBase64String(File.ReadAllText(fileName)), null, DataProtectionScope.CurrentUser);
            return Deserialize<DataCache>(Encoding.UTF8.GetString(xml));
        }

        public void Save(string folder)
        {
            Directory.CreateDirectory(folder);
            byte[] xml = Encoding.UTF8.GetBytes(SerializeToXmlString(this));
            File.WriteAllText(Path.Combine(folder, CACHE_FILENAME), Convert.ToBase64String(ProtectedData.Protect(xml, null, DataProtectionScope.CurrentUser)));
        }

        public CacheEntry Get(string key)
        {
            return Entries.Find(x => x.Key == key);
        }

        public void Set(CacheEntry entry)
        {
            Entries.RemoveAll(x => x.Key == entry.Key);
            Entries.Add(entry);
        }

        public static string SerializeToXmlString(object value)
        {
            using (StringWriter sw = new StringWriter())
            {
                new XmlSerializer(value.GetType()).Serialize(sw, value);
                return sw.ToString();
            }
        }

        public static T Deserialize<T>(string xml)
        {
            using (StringReader sr = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(sr);
            }
        }
    }
}
