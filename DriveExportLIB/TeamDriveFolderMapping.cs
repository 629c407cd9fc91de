/*
 * Keeps, and stores as XML, the local folder name chosen for each team drive, keyed by the drive's
 * Google ID. UpdateMapping adds new drives, renames entries whose drive name changed and resolves
 * name clashes, while LoadFromFile and SaveToFile read and write the whole map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace DriveExportLIB
{
    public class TeamDriveFolderMapping
    {
        [System.Xml.Serialization.XmlAttribute]
        public string GoogleID { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public string TeamDriveName { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public string FolderName { get; set; }

        /// <summary>
        /// Not serialized; it is set only when UpdateMapping renames an entry, so it is empty for
        /// anything loaded from a file.
        /// </summary>
        [XmlIgnore]
        public string OldFolderName { get; set; }
    }

    public class TeamDriveFolderMap
    {
        [XmlArray(ElementName = "Items")]
        [XmlArrayItem(ElementName = "Item")]
        public List<TeamDriveFolderMapping> Items { get; set; }

        [XmlAttribute]
        public DateTime SaveDT { get; set; }
        /// <summary>
        /// Single throws if no entry, or more than one, has this ID.
        /// </summary>
        public TeamDriveFolderMapping this[string teamDriveID]
        {
            get { return Items.Single(x => x.GoogleID == teamDriveID); }
        }

        /// <summary>
        /// Each drive's entry is removed and added back, so the collision check never matches an
        /// entry against itself. Entries for drives that are not in the list are kept.
        /// </summary>
        public void UpdateMapping(List<MyTeamDrive> teamDrivelist)
        {
            foreach (MyTeamDrive teamDrive in teamDrivelist)
            {
                TeamDriveFolderMapping mapping = Items.SingleOrDefault(x => x.GoogleID == teamDrive.TeamDriveID);
                if (mapping == null)
                {
                    mapping = new TeamDriveFolderMapping()
                    {
                        GoogleID = teamDrive.TeamDriveID,
                        TeamDriveName = teamDrive.TeamDriveName,
                        FolderName = CommonProcessing.SanitizeFileName(teamDrive.TeamDriveName).ToLower()
                    };
                }
                else
                {
                    Items.Remove(mapping);
                    if (teamDrive.TeamDriveName != mapping.TeamDriveName)
                    {
                        mapping.TeamDriveName = teamDrive.TeamDriveName;
                        mapping.OldFolderName = mapping.FolderName;
                        mapping.FolderName = CommonProcessing.SanitizeFileName(teamDrive.TeamDriveName).ToLower();
                    }
                }
                // Example: drives "Sales" and "sales" both sanitize to "sales", so the second one
                // processed becomes "sales_" plus its ID. Entries that did not change are checked
                // too.
                if (Items.Exists(x => x.FolderName == mapping.FolderName)) // folder name collision !!
                {
                    mapping.FolderName += ("_" + mapping.GoogleID);
                }
                Items.Add(mapping);
            }
        }

        /// <summary>
        /// A missing file gives an empty map whose Items list is not null.
        /// </summary>
        public static TeamDriveFolderMap LoadFromFile(string fileName)
        {
            if (File.Exists(fileName))
            {
                var serializer = new XmlSerializer(typeof(TeamDriveFolderMap));
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                ns.Add(String.Empty, String.Empty);
                using (FileStream fs = File.OpenRead(fileName))
                {
                    return (TeamDriveFolderMap)serializer.Deserialize(fs);
                }
            }
            else
            {
                TeamDriveFolderMap res = new TeamDriveFolderMap();
                res.Items = new List<TeamDriveFolderMapping>();
                return res;
            }
        }

        public void SaveToFile(string fileName)
        {
            foreach (TeamDriveFolderMapping item in this.Items)
            {
                // Strips characters that XML cannot hold, so that serialization does not throw on
                // drive names containing them. Both halves of a valid surrogate pair are kept.
                item.TeamDriveName = new string(item.TeamDriveName.Where<char>((c, i) => XmlConvert.IsXmlChar(c) || char.IsSurrogatePair(item.TeamDriveName, i) || (i > 0 && char.IsSurrogatePair(item.TeamDriveName, i - 1))).ToArray());
            }
            this.SaveDT = DateTime.Now;
            // Serializes without namespace declarations on the root, and File.Create overwrites
            // any earlier file.
            var serializer = new XmlSerializer(typeof(TeamDriveFolderMap));
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add(String.Empty, String.Empty);
            using (FileStream fs = File.Create(fileName))
            {
                serializer.Serialize(fs, this, ns);
            }
        }
    }
}
