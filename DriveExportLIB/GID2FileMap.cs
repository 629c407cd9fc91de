using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace DriveExportLIB
{
    /// <summary>
    /// Remembers which local name each Drive item got in each local folder (___mapper.xml), so
    /// names stay stable from run to run and two items never share one name.
    /// </summary>
    [XmlRoot("GID2FileMap")]
    public class GID2FileMap
    {
        private readonly object _locker = new object();

        [XmlElement("M")]
        public List<GID2FileMapping> Items { get; set; } = new List<GID2FileMapping>();

        /// <summary>
        /// A missing file gives an empty map when createIfMissing, else FileNotFoundException. An
        /// unreadable file throws InvalidOperationException.
        /// </summary>
        public static GID2FileMap LoadFromFile(string fileName, bool createIfMissing)
        {
            if (!File.Exists(fileName))
            {
                if (createIfMissing) return new GID2FileMap();
                throw new FileNotFoundException("The mapper file does not exist.", fileName);
            }

            using (FileStream fs = File.OpenRead(fileName))
            {
                return (GID2FileMap)new XmlSerializer(typeof(GID2FileMap)).Deserialize(fs);
            }
        }

        /// <summary>
        /// Returns the local name for the item in that folder: the one chosen in an earlier run
        /// while the proposed name is unchanged, else the proposed name, made distinct when another
        /// item already holds it there ("name (1).ext").
        /// </summary>
        public string ResolveMapping(string googleID, string localFolder, string proposedName)
        {
            lock (_locker)
            {
                GID2FileMapping mapping = Items.FirstOrDefault(x => x.GoogleID == googleID && x.FolderName == localFolder);
                if (mapping != null && mapping.InputFileName == proposedName)
                {
                    mapping.Processed = true;
                    return mapping.OutputFileName;
                }
                if (mapping != null) Items.Remove(mapping);

                HashSet<string> taken = new HashSet<string>(Items.Where(x => x.FolderName == localFolder).Select(x => x.OutputFileName), StringComparer.OrdinalIgnoreCase);
                string outputName = proposedName;
                for (int i = 1; taken.Contains(outputName); i++)
                {
                    outputName = Path.GetFileNameWithoutExtension(proposedName) + " (" + i + ")" + Path.GetExtension(proposedName);
                }

                Items.Add(new GID2FileMapping { GoogleID = googleID, FolderName = localFolder, InputFileName = proposedName, OutputFileName = outputName, Processed = true });
                return outputName;
            }
        }

        /// <summary>
        /// Drops the entries this run did not use, then saves.
        /// </summary>
        public void CleanUpAndSaveToFile(string fileName)
        {
            lock (_locker)
            {
                Items.RemoveAll(x => !x.Processed);
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                ns.Add(string.Empty, string.Empty);
                using (FileStream fs = File.Create(fileName))
                {
                    new XmlSerializer(typeof(GID2FileMap)).Serialize(fs, this, ns);
                }
            }
        }
    }
}
