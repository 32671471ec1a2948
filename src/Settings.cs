/*
 * Keeps the tool's settings in fields and persists them in an XML file named nortetix.config
 * beside the executing assembly. The constructor only works out that file's path. retrieveSettings
 * must run next: it creates the file with defaults through makeConfigFile when absent, then fills
 * the fields from the data, socket and appearance sections. Until then the getters return null, 0
 * or the zero value of Sort. Each setter reloads the whole file from disk, replaces the text of
 * one element and saves it back.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Text;

namespace VALREREL.NORTETIX {

    /// <summary>
    /// Holds the tool's settings in memory and mirrors each change into nortetix.config, which sits
    /// in the same folder as the running assembly.
    /// </summary>
    public class Settings {

        /// <summary>
        /// Holds the OLE DB connection string, either read from /settings/data or rebuilt by the
        /// DataSource setter.
        /// </summary>
        private String connectionString;
        private int port, items;
        private string targetPath, fileName, dataSource;
        private Sort sortBy;

        public Settings() {
            // For an assembly at C:\app\tool.exe, targetPath becomes "C:\app\" and fileName
            // "C:\app\nortetix.config". With no backslash, LastIndexOf gives -1, the prefix is
            // empty, and the file name stays relative.
            Assembly a = Assembly.GetExecutingAssembly();
            fileName = a.Location;
            targetPath = fileName.Substring(0, fileName.LastIndexOf('\\') + 1);
            fileName = targetPath + "nortetix.config";
        }

        public void retrieveSettings() {

            System.IO.FileInfo cFile;
            cFile = new System.IO.FileInfo(fileName);

            // Writing the defaults first guarantees that the Load below and every setter's Load
            // find a file.
            if (!cFile.Exists) { makeConfigFile(); }
            XmlDocument cConfig = new XmlDocument();
            // With no resolver, no external DTD or entity is fetched while loading.
            cConfig.XmlResolver = null;
            cConfig.Load(fileName);

            // Data Source

            XmlNodeReader cReader = null;
            // A missing section is skipped, leaving its field at whatever value it already had.
            XmlNode cNode = cConfig.SelectSingleNode("/settings/data");

            if (cNode != null) {
                cReader = new XmlNodeReader(cNode);
                try {
                    while (cReader.Read()) {
                        if (cReader.IsStartElement("connectionString"))
                            connectionString = cReader.ReadString();
                    }
                }
                finally { if (cReader != null) cReader.Close(); }
            }

            // Socket

            cNode = cConfig.SelectSingleNode("/settings/socket");

            if (cNode != null) {
                cReader = new XmlNodeReader(cNode);
                try {
                    while (cReader.Read()) {
                        // ReadInnerXml on <port>8888</port> returns "8888". Non-numeric text makes
                        // Convert.ToInt32 throw a FormatException.
                        if (cReader.IsStartElement("port"))
                            port = Convert.ToInt32(cReader.ReadInnerXml());
                    }
                }
                finally { if (cReader != null) cReader.Close(); }
            }

            // Appearance

            cNode = cConfig.SelectSingleNode("/settings/appearance");

            if (cNode != null) {
                cReader = new XmlNodeReader(cNode);
                try {
                    while (cReader.Read()) {
                        if (cReader.IsStartElement("itemsPage"))
                            items = Convert.ToInt32(cReader.ReadInnerXml());

                        if (cReader.IsStartElement("sort"))
                            sortBy = (Sort)Enum.Parse(this.sortBy.GetType(), cReader.ReadInnerXml());
                    }
                }
                finally { if (cReader != null) cReader.Close(); }
            }
        }

        private void makeConfigFile() {

            XmlTextWriter cWriter = null;

            try {
                cWriter = new XmlTextWriter(fileName, Encoding.UTF8);
                cWriter.Formatting = Formatting.Indented;
                cWriter.Indentation = 4;

                // Passing true writes standalone="yes" in the XML declaration.
                cWriter.WriteStartDocument(true);

                cWriter.WriteStartElement("settings");

                cWriter.WriteStartElement("data");
                // The default database path is the DBF folder under targetPath.
                cWriter.WriteElementString("connectionString", "Provider=VFPOLEDB.1;Collating Sequence=MACHINE;Data Source=" + targetPath + "DBF\\CCRDB.DBC");
                cWriter.WriteEndElement();

                cWriter.WriteStartElement("socket");
                cWriter.WriteElementString("port", Convert.ToString(8888));
                cWriter.WriteEndElement();

                cWriter.WriteStartElement("appearance");
                cWriter.WriteElementString("itemsPage", Convert.ToString(28));
                // Convert.ToString writes the enum member's name, which is the form Enum.Parse
                // expects when the file is read back.
                cWriter.WriteElementString("sort", Convert.ToString(Sort.Date));
                cWriter.WriteEndElement();

                cWriter.WriteEndElement();

            }
            finally { if (cWriter != null) cWriter.Close(); }
        }

        public Sort SortBy {
            get { return this.sortBy; }

            set {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                // The file is loaded before the field is assigned, so a failed Load leaves the
                // in-memory value unchanged.
                xmlDoc.Load(this.fileName);
                this.sortBy = value;
                xmlDoc.SelectSingleNode("/settings/appearance/sort").InnerText = Convert.ToString(this.sortBy);
                xmlDoc.Save(this.fileName);
            }
        }

        public string ConnectionString {
            get { return this.connectionString; }
        }

        public string DataSource {
            set {
                this.dataSource = value;
                // The given value is appended verbatim after the fixed provider prefix. Unlike the
                // other setters, both fields change before the file is loaded.
                this.connectionString = "Provider=VFPOLEDB.1;Mode=Share Deny Write;Collating Sequence=MACHINE;" + this.dataSource;
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(this.fileName);
                xmlDoc.SelectSingleNode("/settings/data/connectionString").InnerText = this.connectionString;
                xmlDoc.Save(this.fileName);
            }
        }

        public int Port {
            get { return this.port; }
            set {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(this.fileName);
                this.port = value;
                xmlDoc.SelectSingleNode("/settings/socket/port").InnerText = Convert.ToString(this.port);
                xmlDoc.Save(this.fileName);
            }
        }

        public int Items {
            get { return this.items; }
            set {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(this.fileName);
                this.items = value;
                xmlDoc.SelectSingleNode("/settings/appearance/itemsPage").InnerText = Convert.ToString(this.items);
                xmlDoc.Save(this.fileName);
            }
        }

        public string FileName {
            get { return this.fileName; }
        }    

    }
}
