#region

using System.IO;
using System.Runtime.InteropServices;

#endregion

namespace MelveDex.Plugin.UnionPay
{
    internal class DAL
    {
        /// <summary>
        /// Also part of the DllImport path below, which must be a compile-time constant. Changing
        /// it moves both the setup check and the library load.
        /// </summary>
        public const string GMCLocation = @"C:\MelveDex\gmc"; //The Root Folder of the whole GMC Folder, must contain the posinf.dll
        public const string Encoding = "gb2312"; //The Encoding used by the GMC Library (GB2312)

        /// <summary>
        /// SetLastError lets callers read the native error through Marshal.GetLastWin32Error right
        /// after a failed call.
        /// </summary>
        [DllImport(GMCLocation + @"\posinf.dll", EntryPoint = "bankall", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int bankall(char[] request, byte[] response);

        /// <summary>
        ///     Called during EA connect to make sure the GMC Libraries are located in the correct folder
        /// </summary>
        public static bool CheckSetup()
        {
            // Only the folder is checked; a missing posinf.dll is not detected here and fails only
            // when bankall is first called.
            if (!Directory.Exists(GMCLocation))
            {
                PluginLogger.Log(Domain.LoggingLevel.Error, "GMC Folder is not in C:\\MelveDex. Please install the GMC Folder in to the correct path.");
                return false;
            }
            return true;

        }
    }
}
