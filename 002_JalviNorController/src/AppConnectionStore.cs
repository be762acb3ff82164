/*
 * A lazily created single instance keeps the last used IP address and port in an XML file in a
 * Settings folder under the application base directory. The constructor builds that path, creates
 * the folder if needed and loads any existing file. Save updates the values in memory first and
 * then writes them out. Read and write errors are reported to ConfigIoLog instead of thrown, so a
 * failed load leaves empty defaults.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace JalviNor.Controller
{
    public class AppConnectionStore
    {
        // 마지막 IP, PORT 보관 및 재사용. 

        private static AppConnectionStore _instance;
        public static AppConnectionStore Instance
        {
            get
            {
                // Built on first access, so the folder creation and file read happen then.
                if (_instance == null)
                    _instance = new AppConnectionStore();
                return _instance;
            }
        }

        private readonly string _configPath;
        private AppConnectionConfig _config;

        private AppConnectionStore()
        {
            string setting_dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings");
            if (!Directory.Exists(setting_dir))
            {
                Directory.CreateDirectory(setting_dir);
            }
            _configPath = Path.Combine(setting_dir, "AppConnection.xml");

            // Set before Load so the properties have an object to read when the file is missing or
            // unreadable.
            _config = new AppConnectionConfig();
            Load();
        }

        public string LastIpAddress => _config.LastIpAddress;
        public int LastPort => _config.LastPort;
        /// <summary>
        /// LastPort alone can't signal this, since it defaults to 0.
        /// </summary>
        public bool HasLastConnection => !string.IsNullOrEmpty(_config.LastIpAddress);

        public void Save(string ip, int port)
        {
            // Memory is updated before the write, so the new values are returned even if writing
            // fails.
            _config.LastIpAddress = ip;
            _config.LastPort = port;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AppConnectionConfig));
                using (StreamWriter writer = new StreamWriter(_configPath))
                {
                    serializer.Serialize(writer, _config);
                }
            }
            catch (Exception ex)
            {
                // 호출부는 ConfigIoLog.LastFailure 로 확인할 수 있다.
                // 여기서는 덮어쓰지 않고 보고만 한다.
                ConfigIoLog.Report(ConfigIoOperation.Save, _configPath, ex);
            }
        }

        private void Load()
        {
            // A missing file is the normal first-run case and is not reported.
            if (!File.Exists(_configPath))
                return;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AppConnectionConfig));
                using (StreamReader reader = new StreamReader(_configPath))
                {
                    // The default object is replaced only when deserialization succeeds.
                    _config = (AppConnectionConfig)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                // 빈 설정으로 시작한다.
                ConfigIoLog.Report(ConfigIoOperation.Load, _configPath, ex);
            }
        }
    }
}
