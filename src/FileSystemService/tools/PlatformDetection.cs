/*
 * Declares native entry points from coredll.dll, along with the structure and folder codes they
 * exchange, and reads two system text parameters. PlatformAPI only holds signatures: callers
 * supply a folder code and a buffer, a power status instance, or ref counters, and read the
 * results back from them. PlatformDetection wraps SystemParametersInfo. Each public getter passes
 * its action code to getSystemParameter, which fills a 128-character buffer and returns its text,
 * or an empty string when the call reports failure.
 */
#region

using System;
using System.Runtime.InteropServices;
using System.Text;

#endregion

namespace FileSystemService
{
    internal class PlatformAPI
    {
        [DllImport("coredll.dll",
                   SetLastError = true)]
        public static extern
            bool SHGetSpecialFolderPath(IntPtr hwndOwner, StringBuilder lpszPath, Folders nFolder, bool fCreate);

        [DllImport("coredll.dll",
            SetLastError = true)]
        public static extern uint
            GetSystemPowerStatusEx2(SYSTEM_POWER_STATUS_EX2 pSystemPowerStatusEx2,
                                    uint dwLen,
                                    bool fUpdate);


        /// <summary>
        /// Sequential layout maps these fields onto the native structure in declared order.
        /// Reordering, removing or retyping any field, reserved ones included, shifts every later
        /// field the native call fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SYSTEM_POWER_STATUS_EX2
        {
            public byte ACLineStatus;
            public byte BatteryFlag;
            public byte BatteryLifePercent;
            public byte Reserved1;
            public uint BatteryLifeTime;
            public uint BatteryFullLifeTime;

            public byte Reserved2;
            public byte BackupBatteryFlag;
            public byte BackupBatteryLifePercent;
            public byte Reserved3;

            public uint BackupBatteryLifeTime;
            public uint BackupBatteryFullLifeTime;
            public uint BatteryVoltage;
            public uint BatteryCurrent;

            public uint BatteryAverageCurrent;
            public uint BatteryAverageInterval;
            public uint BatterymAHourConsumed;
            public uint BatteryTemperature;

            public uint BackupBatteryVoltage;
            public byte BatteryChemistry;
        }

        /// <summary>
        /// These are CSIDL codes passed as nFolder to SHGetSpecialFolderPath. The int base type
        /// keeps them marshalled as integers, and the order of the members here has no effect.
        /// </summary>
        public enum Folders : int
        {
            CSIDL_APPDATA = 0x001a,
            CSIDL_DESKTOP = 0x0000,
            CSIDL_DESKTOPDIRECTORY = 0x0010,
            CSIDL_FAVORITES = 0x0006,
            CSIDL_FONTS = 0x0014,
            CSIDL_MYMUSIC = 0x000d,
            CSIDL_MYPICTURES = 0x0027,
            CSIDL_MYVIDEO = 0x000e,
            CSIDL_PERSONAL = 0x0005,
            CSIDL_PROFILE = 0x0028,
            CSIDL_PROGRAM_FILES = 0x0026,
            CSIDL_PROGRAMS = 0x0002,
            CSIDL_RECENT = 0x0008,
            CSIDL_STARTUP = 0x0007,
            CSIDL_WINDOWS = 0x0024
        }

        /// <summary>
        /// The three ref arguments receive byte counts, and C# requires them to be assigned before
        /// the call.
        /// </summary>
        [DllImport("coredll.dll",
            SetLastError = true)]
        public static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, ref long lpFreeBytesAvailableToCaller,
                                                     ref long lpTotalNumberOfBytes, ref long lpTotalNumberOfFreeBytes);

    }

    internal class PlatformDetection
    {
        const uint SPI_GETPLATFORMTYPE = 257;
        const uint SPI_GETOEMINFO = 258;

        [DllImport("coredll.dll",
            SetLastError = true)]
        static extern bool SystemParametersInfo(uint uiAction, uint uiParam, StringBuilder pvParam, uint fWinIni);

        /// <summary>
        /// The buffer capacity is passed as uiParam so the native side knows how much space it has.
        /// A failed call and an empty value both come back as an empty string.
        /// </summary>
        static string getSystemParameter(uint uiAction)
        {
            StringBuilder sbValue = new StringBuilder(128);
            if (SystemParametersInfo(uiAction, (uint)sbValue.Capacity, sbValue, 0))
            {
                return sbValue.ToString();
            }
            return "";
        }

        public static string getOemInfo()
        {
            return getSystemParameter(SPI_GETOEMINFO);
        }

        public static string getPlatform()
        {
            return getSystemParameter(SPI_GETPLATFORMTYPE);
        }
    }
}
