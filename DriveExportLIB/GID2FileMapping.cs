/*
 * Holds one mapping entry, a Google ID plus folder and file names, for XML serialization.
 * Processed is excluded from serialization, so it is false after every load.
 */
namespace DriveExportLIB
{
    public class GID2FileMapping
    {
        /// <summary>
        /// The short attribute names GID, FN, IF and OF are the XML format; renaming them breaks
        /// reading existing files.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "GID")]
        public string GoogleID { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "FN")]
        public string FolderName { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "IF")]
        public string InputFileName { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "OF")]
        public string OutputFileName { get; set; }


        /// <summary>
        /// USED DURING PROCESSING 
        /// NOT SERIALIZED
        /// </summary>
        [System.Xml.Serialization.XmlIgnore] //Not serialized ever
        public bool Processed { get; set; }

    }
}
