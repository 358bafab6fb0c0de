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
                var is64OS = Environment.Is64BitOperatingSystem;
                RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, is64OS
                    ? RegistryView.Registry64
                    : RegistryView.Registry32);
                RegistryKey teamViewerKey = registryKey.OpenSubKey(softwarePath).OpenSubKey(teamViewerPath) ?? registryKey.OpenSubKey(softwarePath).OpenSubKey(WOW6432NodePath)?.OpenSubKey(teamViewerPath);
                if (teamViewerKey == null)
                {
                    log("TV не знайдено");
                    return null;
                }
                object clientId = teamViewerKey.GetValue(clientIdPath);
                if (clientId == null)
                {
                    log("TV client не знайдено");
                    return null;
                }
                log("TeamviewerId - " + clientId);
                return clientId.ToString();
            }
            catch (Exception e)
            {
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
