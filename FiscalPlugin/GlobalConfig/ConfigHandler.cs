/*
 * Loads the plugin's JSON settings from a given folder into one static ConfigModel and hands that
 * object out to callers. When no file exists, it first writes one with every flag false.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Windows.Forms;

namespace FiscalPlugin.GlobalConfig
{
    class ConfigHandler
    {
        public static string configName = "fiscal_config.json";
        private static ConfigModel config;
        public static void InitSettings(string pathToConfigFolder)
        {
            try
            {
                string configPath = Path.Combine(pathToConfigFolder, configName);
                // Even a freshly written default file is read back from disk, so config reflects
                // what the file contains.
                if (File.Exists(configPath) == false)
                {
                    config = new ConfigModel()
                    {
                        StampsButtonInMenuIsEnable = false,
                        StampScanningIsEnable = false,
                        StampsButtonInOrderIsEnable = false
                    };
                    StreamWriter jsonWriter = File.CreateText(configPath);
                    jsonWriter.Write(JsonConvert.SerializeObject(config, Formatting.Indented));
                    jsonWriter.Flush();
                    jsonWriter.Close();
                }
                config = JsonConvert.DeserializeObject<ConfigModel>(File.ReadAllText(configPath));
            }
            catch (Exception ex)
            {
                // Failures are logged with message and stack trace and then rethrown to the
                // caller.
                Logger.GetLogger().Error("Init settings exception");
                Logger.GetLogger().Error(ex.Message);
                Logger.GetLogger().Error(ex.StackTrace);
                throw;
            }
        }

        public static ConfigModel GetSettings()
        {
            // Returns null until InitSettings has run successfully.
            return config;
        }
    }

    class ConfigModel
    {
        public bool StampScanningIsEnable { get; set; }
        public bool StampsButtonInOrderIsEnable { get; set; }
        public bool StampsButtonInMenuIsEnable { get; set; }

    }
}
