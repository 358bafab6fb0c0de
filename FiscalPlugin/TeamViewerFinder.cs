/*
 * Reads the TeamViewer client ID from the local machine registry, looking under
 * SOFTWARE\TeamViewer and then under SOFTWARE\WOW6432Node\TeamViewer. It returns the ID as text,
 * or null when the key or value is absent or the read fails, and reports each outcome through the
 * optional log callback.
 */
using Microsoft.Win32;
using System;

namespace FiscalPlugin
{
    class TeamViewerFinder
    {
        public static string GetTemViewerId(Action<string> log)
        {
            try
            {
                // The registry view follows OS bitness, so on 64-bit Windows the 64-bit view is
                // opened and 32-bit entries are reached through WOW6432Node.
                var is64OS = Environment.Is64BitOperatingSystem;
                using RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, is64OS
                    ? RegistryView.Registry64
                    : RegistryView.Registry32);
                using RegistryKey softwareKey = registryKey.OpenSubKey(softwarePath);
                using RegistryKey wow6432NodeKey = softwareKey.OpenSubKey(WOW6432NodePath);
                using RegistryKey teamViewerKey = softwareKey.OpenSubKey(teamViewerPath) ?? wow6432NodeKey?.OpenSubKey(teamViewerPath);
                if (teamViewerKey == null)
                {
                    log?.Invoke("TV не знайдено");
                    return null;
                }
                object clientId = teamViewerKey.GetValue(clientIdPath);
                if (clientId == null)
                {
                    log?.Invoke("TV client не знайдено");
                    return null;
                }
                log?.Invoke("TeamviewerId - " + clientId);
                return clientId.ToString();
            }
            catch (Exception e)
            {
                // Every exception, such as a denied registry read, is reported in three log calls
                // and turned into null.
                if (log != null)
                {
                    log("Temviewer id read error");
                    log(e.Message);
                    log(e.StackTrace);
                }
                return null;
            }
        }

        private static string softwarePath = "SOFTWARE";
        private static string teamViewerPath = "TeamViewer";
        private static string WOW6432NodePath = "WOW6432Node";
        private static string clientIdPath = "ClientID";
    }
}
