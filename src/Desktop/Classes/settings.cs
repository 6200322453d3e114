/*
 * Holds the desktop application's stored options and reads and writes them as one XML document
 * made by XmlSerializer, either plain or passed through Crypto when the file is encrypted. The
 * path constructor picks the mode from the file extension, then loads an existing file or writes
 * fresh defaults. Loading deserializes a temporary Settings and copies its fields onto this
 * instance, and Save serializes the current state back to m_Path. Sensor and Group keep static id
 * counters: the first successful load in a process seeds them, and every Save reads them back.
 * FileObject separately wraps one file's name, size and bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Shared;

namespace Desktop.Classes
{
    /// <summary>
    /// Stored options object.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Fields carry default initializers, and XmlSerializer creates its object through the
        /// parameterless constructor, so an element missing from a stored file leaves the
        /// initializer value; for example a file without visitorsLimit loads as 100.
        /// </summary>
        [XmlElement("option1")]
        public bool m_AutoTimeDateSync = true;

        [XmlElement("option2")]
        public bool m_ClearAfterReading = true;

        [XmlElement("periodFrom")]
        public DateTime m_PeriodFrom;

        [XmlElement("periodTo")]
        public DateTime m_PeriodTo;

        [XmlElement("updateFreq")]
        public int m_SensorUpdateFreq;

        [XmlElement("markRed")]
        public bool m_MarkSensorsRed;
        
        [XmlElement("dataPath")]
        public string m_DataPath;

        [XmlIgnore]
        public bool tmp_MarkSensorsRed;

        /// <summary>
        /// Marked XmlElement on a list, so each Group is written as a repeated "Groups" element
        /// directly inside the root, with no wrapping list element.
        /// </summary>
        [XmlElement("Groups")]
        public List<Group> m_Groups;

        [XmlElement("ftpHost")]
        public string ftpHost;

        [XmlElement("ftpDir")]
        public string ftpDir;
        
        [XmlElement("ftpUser")]
        public string ftpUser;

        [XmlElement("ftpPass")]
        public string ftpPass;

        [XmlElement("ftpInterval")]
        public decimal ftpInterval;

        [XmlElement("collectionInterval")]
        public decimal collectionInterval;

        [XmlElement("secret")]
        public string lockPass;

        [XmlElement("id")]
        public string clientID;

        [XmlElement("usePassword")]
        public bool m_PasswordProtection;

        [XmlElement("showSensorsData")]
        public bool m_ShowSensorsData;

        [XmlElement("ftpFunctionality")]
        public bool ftpFunc;

        [XmlElement("autoImport")]
        public AutoImportOptions autoImport;
        
        [XmlElement("autoExport")]
        public AutoExportOptions autoExport;

        [XmlElement("autoExportPath")]
        public string autoExportPath;


        [XmlElement("locResPath")]
        public string localNetworkResourcePath;

        [XmlElement("alarmThreshold")]
        public decimal alarmThreshold;

        [XmlElement("sensorQueryInterval")]
        public decimal sensorQueryInterval;

        [XmlElement("showBatteryIcon")]
        public bool showBatteryIcon;

        [XmlElement("showDigitsOnChart")]
        public bool showDigitsOnChart;

        [XmlElement("beepWhenCrossing")]
        public bool beepWhenCrossing_obsolete;

        [XmlElement("beepWhenCrossingMode")]
        public int beepWhenCrossing;

        [XmlElement("showNotifyOnly")]
        public bool showNotifyOnly;

        [XmlElement("visitorsLimit")]
        public decimal visitorsLimit = 100;

        [XmlElement("enableManualCollector")]
        public bool enableManualCollector = true;

        [XmlElement("eraseCollectorAfterReading")]
        public bool eraseCollectorAfterReading = false;

        /// <summary>
        /// Private, so XmlSerializer neither writes nor reads it; the loaders, NewSettings or
        /// SetPath set it, and Save uses it as the final target file.
        /// </summary>
        private string m_Path;

        /// <summary>
        /// Also private and not serialized; true makes Save write plain XML to a temporary copy and
        /// encrypt it into m_Path.
        /// </summary>
        private bool fileEncrypted = false;

        [XmlElement("ftpCredentials")]
        public List<FtpInfo> ftpInfos = new List<FtpInfo>();

        [XmlElement("windowsMemory")]
        public List<WindowInfo> windowsMemory = new List<WindowInfo>();

        /// <summary>
        /// Public fields with no XmlElement attribute, like this one, are still serialized, under
        /// their own field names.
        /// </summary>
        public List<SensorFile> sensorFiles ;

        [XmlElement("lastGroupId")]
        public uint lastGroupId;

        [XmlElement("lastSensorId")]
        public uint lastSensorId;

        [XmlElement("lastCashRegisterId")]
        public uint lastCashRegisterId;

        [XmlElement("StartOfDay")]
        public int StartOfDay;

        [XmlElement("StartOfDayMinutes")]
        public int StartOfDayMinutes;

        [XmlElement("InvertDirection")]
        public bool InvertDirection;

        [XmlElement("AutoFullScreen")]
        public bool AutoFullScreen;

        public AgentAlarm alarmDirA = new AgentAlarm();
        public AgentAlarm alarmDirB = new AgentAlarm();

        [XmlElement("updateHostServer")]
        public string updateHttpHost = "https://my.example/easyreport_updates/";

        [XmlElement("appLangauge")]
        public string appLangauge = "en";

        [XmlElement("SavedReports")]
        public List<SavedReport> SavedReports = new List<SavedReport>();

        public List<string> importedFilesTable;

        [XmlElement("LiveReportsSta")]
        public List<LiveReportUnit> LiveReports = new List<LiveReportUnit>();

        [XmlElement("enableAutoUpdate")]
        public bool autoUpdateEnabled;

        public bool hideRevenueDecimals = true;

        /// <summary>
        /// Loads settings or creates a new file. Passed string may be the path to the settings file as well.
        /// </summary>
        /// <param name="path">Path to settings file.</param>
        public Settings(string path)
        {
            //If current settings file doesn't exist
            if (!File.Exists(path))
            {
                // A new file is stored plain only when its name ends in .xml in any letter case;
                // any other name, such as "options.dat", gets encrypted storage.
                if (path.ToLower().EndsWith(".xml"))
                {
                    fileEncrypted = false;
                }
                else
                {
                    fileEncrypted = true;
                }

                //Create a new blank options file
                NewSettings(path);
            }
            else
            {

                // For an existing file the extension decides: "Opts.DAT" lowercases to ".dat" and
                // is decrypted, while an unrecognised extension is treated as encrypted and given
                // fresh defaults through NewSettings, with no .bak copy made first.
                FileInfo fInfo = new FileInfo(path);
                //Load settings from .xml file
                if (fInfo.Extension.ToLower().Equals(".xml"))
                {
                    fileEncrypted = false;
                    LoadXML(path);
                }
                //Load and decrypt content from .dat file
                else if (fInfo.Extension.ToLower().Equals(".dat"))
                {
                    fileEncrypted = true;
                    LoadDAT(path);
                }
                else
                {
                    fileEncrypted = true;
                    NewSettings(path);
                }
            }
        }

        /// <summary>
        /// Changes only the target of later Save calls; the encryption mode chosen at construction
        /// stays as it was.
        /// </summary>
        public void SetPath(string p)
        {
            m_Path = p;
        }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to build the temporary instance in
        /// LoadXML; it touches no file and leaves m_Path null.
        /// </summary>
        public Settings()
        {
        }

        /// <summary>
        /// Called directly for .xml files, and by LoadDAT with the temporary decrypted copy.
        /// </summary>
        private void LoadXML(string FileName)
        {
            
            // In the encrypted case LoadDAT has already set m_Path to the .dat path, so the
            // temporary name is not stored; recovery and later saves then target the .dat file.
            if (!fileEncrypted)
            {
                m_Path = FileName;
            }
 
            XmlSerializer deserializer = new XmlSerializer(this.GetType());
            //If the settings file cannot be opened
            FileStream fs;
            try
            {
                // FileMode.Open needs the file to exist; a failure to open is only logged here and
                // leaves fs null for the block below.
                fs = new FileStream(FileName, FileMode.Open);
                Console.WriteLine("Settings file opened successfully.");
            }
            catch
            {
                fs = null;
                Console.WriteLine("Settings file open failed.");
            }
            try
            {
                // The file is read into a separate instance and copied field by field, so any
                // field not assigned below, such as tmp_MarkSensorsRed, keeps this instance's
                // current value.
                Settings tmp = (Settings)deserializer.Deserialize(fs);

                //Basic Settings
                m_Groups = tmp.m_Groups;
                m_AutoTimeDateSync = tmp.m_AutoTimeDateSync;
                m_ClearAfterReading = tmp.m_ClearAfterReading;
                m_PeriodFrom = tmp.m_PeriodFrom;
                m_PeriodTo = tmp.m_PeriodTo;
                m_MarkSensorsRed = tmp.m_MarkSensorsRed;
                m_SensorUpdateFreq = tmp.m_SensorUpdateFreq;
                m_DataPath = tmp.m_DataPath;

                //Crypto
                ftpHost = tmp.ftpHost;
                ftpDir = tmp.ftpDir;
                ftpInterval = tmp.ftpInterval;
                ftpUser = tmp.ftpUser;
                ftpPass = tmp.ftpPass;
                collectionInterval = tmp.collectionInterval;
                lockPass = tmp.lockPass;
                clientID = tmp.clientID;

                //Extended Settings
                m_PasswordProtection = tmp.m_PasswordProtection;
                m_ShowSensorsData = tmp.m_ShowSensorsData;
                sensorQueryInterval = tmp.sensorQueryInterval;
                alarmThreshold = tmp.alarmThreshold;
                showBatteryIcon = tmp.showBatteryIcon;
                ftpFunc = tmp.ftpFunc;
                localNetworkResourcePath = tmp.localNetworkResourcePath;
                autoImport = tmp.autoImport;
                showDigitsOnChart = tmp.showDigitsOnChart;
                autoExport = tmp.autoExport;
                autoExportPath = tmp.autoExportPath;
                beepWhenCrossing = tmp.beepWhenCrossing;

                enableManualCollector = tmp.enableManualCollector;
                eraseCollectorAfterReading = tmp.eraseCollectorAfterReading;
                ftpInfos = tmp.ftpInfos;
                
                windowsMemory = tmp.windowsMemory;

                sensorFiles = tmp.sensorFiles;
                showNotifyOnly = tmp.showNotifyOnly;
                alarmDirA = tmp.alarmDirA;
                alarmDirB = tmp.alarmDirB;
                appLangauge = tmp.appLangauge;
                SavedReports = tmp.SavedReports;

                lastSensorId = tmp.lastSensorId;
                lastGroupId = tmp.lastGroupId;
                lastCashRegisterId = tmp.lastCashRegisterId;

                InvertDirection = tmp.InvertDirection;

                StartOfDayMinutes = tmp.StartOfDayMinutes;
                visitorsLimit = tmp.visitorsLimit;
                AutoFullScreen = tmp.AutoFullScreen;

                importedFilesTable = tmp.importedFilesTable;

                autoUpdateEnabled = tmp.autoUpdateEnabled;
                updateHttpHost = tmp.updateHttpHost;
                hideRevenueDecimals = tmp.hideRevenueDecimals;
                StartOfDay = tmp.StartOfDay;

                // SettingsLoaded is static, so only the first successful load in the process
                // pushes StartOfDay and the saved id counters into Sensor and Group; later loads
                // leave those statics untouched.
                if (!SettingsLoaded)
                {
                    SettingsLoaded = true;

                    Sensor.StartOfDay = tmp.StartOfDay;
                    Sensor.lastId = lastSensorId;
                    Group.lastId = lastGroupId;
                }

                LiveReports = tmp.LiveReports;

                fs.Flush();
                fs.Close();
                Console.WriteLine("Settings successfully applied");
            }
            catch (Exception)
            {
                Console.WriteLine("Error occurred while applying settings");
                try
                {
                    fs.Close();
                }
                catch { }
                // Any read or parse failure replaces the stored file at m_Path with fresh
                // defaults; its previous content is kept beside it as "<name>.bak".
                if (File.Exists(m_Path))
                    File.Copy(m_Path, m_Path + ".bak", true);
                // NewSettings resets only the groups, the imported-file list and auto-update
                // before saving; every other field keeps its current value.
                m_Groups = new List<Group>();
                NewSettings(m_Path);
            }
        }

        /// <summary>
        /// Decrypts the .dat file to "&lt;name&gt;.dat.xml", loads that copy, then deletes it; for
        /// example "opts.dat" is read through "opts.dat.xml".
        /// </summary>
        private void LoadDAT(string FileName)
        {
            
            // Set before LoadXML so that any recovery inside it, and every later Save, targets the
            // encrypted file rather than the temporary copy.
            m_Path = FileName;
            string SettingsXML = m_Path + ".xml";

            //Decrypt options file
            try
            {
                Crypto.DecryptFile(FileName, SettingsXML);
                Console.WriteLine("Settings file decrypted successfully.");

                //Load decrypted options file
                LoadXML(SettingsXML);

                //Delete decrypted temporary file
                File.Delete(SettingsXML);
            }
            catch
            {
                Console.WriteLine("Settings file decryption failed.");
                // Decryption failure also replaces the .dat file with defaults, keeping it as
                // "<name>.bak"; parse failures after decryption are handled inside LoadXML.
                File.Copy(FileName, FileName + ".bak", true);
                NewSettings(FileName);
            }
        }

        /// <summary>
        /// Saves at once, so a settings file exists at FileName as soon as construction finishes,
        /// even when nothing was loaded.
        /// </summary>
        private void NewSettings(string FileName)
        {
            m_Groups = new List<Group>();
            importedFilesTable = new List<string>();
            m_Path = FileName;
            autoUpdateEnabled = true;
            Save();

        }

        /// <summary>
        /// Saves the settings to file as they are in the p instance of this class.
        /// </summary>
        public void Save()
        {
            string FileName;

            // Encrypted mode first writes plain XML to "<m_Path>.xml", then Crypto.EncryptFile
            // produces the stored file at m_Path and the plain copy is deleted; FileMode.Create
            // truncates any existing target, so the whole state is rewritten on each call.
            if (fileEncrypted)
            {
                FileName = m_Path + ".xml";
            }
            else
            {
                FileName = m_Path;
            }

            // The static counters are copied into the serialized fields before writing, so ids
            // issued since loading are kept, and the next process seeds Sensor and Group from them
            // on its first load.
            lastSensorId = Sensor.lastId;
            lastGroupId = Group.lastId;
            //Serialize and save settings to xml file
            FileStream fs_xml = new FileStream(FileName, FileMode.Create);
            XmlSerializer serializer = new XmlSerializer(this.GetType());
            serializer.Serialize(fs_xml, this);
            fs_xml.Flush();
            fs_xml.Close();

            //Encrypt decrypted settings file
            if (fileEncrypted)
            {
                Crypto.EncryptFile(FileName, m_Path);

                //Delete decrypte temporary file
                File.Delete(FileName);
            }
            
        }

        /// <summary>
        /// Static and independent of any loaded settings: returns a fixed folder inside the user's
        /// Personal (Documents) folder and creates it on first use. The parts are joined with a
        /// backslash, so it expects Windows-style paths.
        /// </summary>
        public static string GetLocalExportDir()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\SyreVex Counters Data";
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }

        /// <summary>
        /// Shared by all Settings instances in the process; a successful LoadXML sets it, and
        /// nothing resets it afterwards.
        /// </summary>
        private static bool SettingsLoaded = false;
    }

    /// <summary>
    /// Used for storing image/file as byte array
    /// </summary>
    [Serializable]
    public class FileObject
    {
        public string m_FileName;

        public long m_FileSize;
        
        public byte[] m_FileBytes;

        /// <summary>
        /// Parameterless constructor lets a serializer create an empty instance and then fill the
        /// public fields.
        /// </summary>
        public FileObject() { }

        /// <summary>
        /// Reads the whole file into memory in one call. If the path does not exist, nothing is set
        /// and no exception is thrown: the name and bytes stay null and the size stays 0.
        /// </summary>
        public FileObject(string path)
        {
            if (File.Exists(path))
            {
                FileInfo f = new FileInfo(path);
                m_FileBytes = File.ReadAllBytes(path);
                m_FileSize = f.Length;
                m_FileName = f.Name;
                Console.WriteLine("File Object Created [{0}, {1}]", f.Name, f.Length);
            }
        }
    }
}
