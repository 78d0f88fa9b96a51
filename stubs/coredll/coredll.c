/*
 * Stand-in for the Windows Mobile device's coredll.dll: the few device APIs that the file service
 * calls through DllImport("coredll.dll"), answered from this Linux machine. Strings are UTF-8, as
 * .NET marshals them on Linux.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/utsname.h>

#define CSIDL_PERSONAL 0x0005
#define CSIDL_MYMUSIC 0x000d
#define CSIDL_MYVIDEO 0x000e
#define CSIDL_MYPICTURES 0x0027
#define SPI_GETPLATFORMTYPE 257
#define SPI_GETOEMINFO 258

typedef struct
{
    uint8_t ACLineStatus;
    uint8_t BatteryFlag;
    uint8_t BatteryLifePercent;
    uint8_t Reserved1;
    uint32_t BatteryLifeTime;
    uint32_t BatteryFullLifeTime;
    uint8_t Reserved2;
    uint8_t BackupBatteryFlag;
    uint8_t BackupBatteryLifePercent;
    uint8_t Reserved3;
    uint32_t BackupBatteryLifeTime;
    uint32_t BackupBatteryFullLifeTime;
    uint32_t BatteryVoltage;
    uint32_t BatteryCurrent;
    uint32_t BatteryAverageCurrent;
    uint32_t BatteryAverageInterval;
    uint32_t BatterymAHourConsumed;
    uint32_t BatteryTemperature;
    uint32_t BackupBatteryVoltage;
    uint8_t BatteryChemistry;
} SYSTEM_POWER_STATUS_EX2;

/* My Documents and the folders in it, under the home folder, named as Windows Mobile names them */
int SHGetSpecialFolderPath(void *hwndOwner, char *lpszPath, int nFolder, int fCreate)
{
    const char *sName;
    const char *sHome = getenv("HOME");
    struct stat st;

    switch (nFolder)
    {
    case CSIDL_PERSONAL: sName = "My Documents"; break;
    case CSIDL_MYPICTURES: sName = "My Documents/My Pictures"; break;
    case CSIDL_MYMUSIC: sName = "My Documents/My Music"; break;
    case CSIDL_MYVIDEO: sName = "My Documents/My Videos"; break;
    default: return 0;
    }
    if (sHome == NULL)
        return 0;
    snprintf(lpszPath, 255, "%s/%s", strcmp(sHome, "/") == 0 ? "" : sHome, sName);
    if (fCreate)
    {
        mkdir(lpszPath, 0755);
    }
    return stat(lpszPath, &st) == 0 && S_ISDIR(st.st_mode);
}

/* "\" is the root of the device */
int GetDiskFreeSpaceEx(const char *lpDirectoryName, int64_t *lpFreeBytesAvailableToCaller,
                       int64_t *lpTotalNumberOfBytes, int64_t *lpTotalNumberOfFreeBytes)
{
    struct statvfs sv;
    const char *sPath = strcmp(lpDirectoryName, "\\") == 0 ? "/" : lpDirectoryName;

    if (statvfs(sPath, &sv) != 0)
        return 0;
    *lpFreeBytesAvailableToCaller = (int64_t)sv.f_bavail * sv.f_frsize;
    *lpTotalNumberOfBytes = (int64_t)sv.f_blocks * sv.f_frsize;
    *lpTotalNumberOfFreeBytes = (int64_t)sv.f_bfree * sv.f_frsize;
    return 1;
}

static int readValue(const char *sFolder, const char *sName, char *sValue, int iSize)
{
    char sPath[512];
    FILE *f;
    int ok;

    snprintf(sPath, sizeof(sPath), "/sys/class/power_supply/%s/%s", sFolder, sName);
    f = fopen(sPath, "r");
    if (f == NULL)
        return 0;
    ok = fgets(sValue, iSize, f) != NULL;
    fclose(f);
    return ok;
}

/* The battery of /sys/class/power_supply where one is there, else 255: unknown */
uint32_t GetSystemPowerStatusEx2(SYSTEM_POWER_STATUS_EX2 *pStatus, uint32_t dwLen, int fUpdate)
{
    DIR *d;
    struct dirent *e;
    char sValue[64];

    memset(pStatus, 0, dwLen);
    pStatus->ACLineStatus = 255;
    pStatus->BatteryFlag = 255;
    pStatus->BatteryLifePercent = 255;

    d = opendir("/sys/class/power_supply");
    if (d == NULL)
        return dwLen;
    while ((e = readdir(d)) != NULL)
    {
        if (!readValue(e->d_name, "type", sValue, sizeof(sValue)))
            continue;
        if (strncmp(sValue, "Battery", 7) == 0 && readValue(e->d_name, "capacity", sValue, sizeof(sValue)))
            pStatus->BatteryLifePercent = (uint8_t)atoi(sValue);
        else if (strncmp(sValue, "Mains", 5) == 0 && readValue(e->d_name, "online", sValue, sizeof(sValue)))
            pStatus->ACLineStatus = (uint8_t)atoi(sValue);
    }
    closedir(d);
    return dwLen;
}

/* The platform type and the OEM information of the device: here, this machine */
int SystemParametersInfo(uint32_t uiAction, uint32_t uiParam, char *pvParam, uint32_t fWinIni)
{
    struct utsname un;

    if (uiAction == SPI_GETPLATFORMTYPE)
    {
        snprintf(pvParam, uiParam, "%s", "PocketPC");
        return 1;
    }
    if (uiAction == SPI_GETOEMINFO && uname(&un) == 0)
    {
        snprintf(pvParam, uiParam, "%s %s", un.sysname, un.machine);
        return 1;
    }
    return 0;
}
