/*
 * Holds the server settings with their defaults: hostname and the two ports, log level, path and
 * file limit, IP lists, virtual-station flag and language.
 */
using System;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.HWST
{
    [Serializable]
    public class ServerConfig : Config
    {
        public enum ServerLogLevel
        {
            Trace = 0,
            Debug = 1,
            Info = 2,
            Warn = 3,
            Error = 4,
            Fatal = 5
        }
        public bool HTTPS;
        public string Hostname = "*";
        public int HardwareStationPort = 8082;
        public int ManagementPortalPort = 8088;
        public int MaxLogFilesToKeep = 30;
        /// <summary>
        /// Empty lists let every IP through both filters.
        /// </summary>
        public string IPBlacklist = "";
        public string IPWhitelist = "";
        /// <summary>
        /// Not initialized, so it defaults to Trace (0), the most verbose level.
        /// </summary>
        public ServerLogLevel LogLevel;
        public string LogPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MelriVik\LS Hardware Station\hwstlog";
        public bool LoadVirtualStation;
        public string Language = "en";
        /// <summary>
        /// Return a string will all of the ServerConfig contents
        /// </summary>
        /// <returns></returns>
        public override string ToString() => Utils.Serialize(this);
    }
}
