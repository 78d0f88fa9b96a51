/*
 * Holds the program's settings in static fields. loadSettings fills them from the key=value file
 * beside the program, and saveSettings writes them all back in the same format. readValues is the
 * shared parser, also used for the language strings. When id or key is missing or empty at load,
 * both are generated and saved at once, so later loads keep the same values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using httpserv.Utils;

namespace Util
{
    // The program's settings, loaded at start from res/settings.txt (key=value)
    public class Settings
    {
        public const string VERSION = "1.0";

        public static string address;
        public static int port;
        public static string password;
        public static string id;
        static string key;
        public static bool preventSleep;
        public static bool enableRegistry;
        public static bool enableSleepTimeout;
        public static int sleepTimeout;

        static string getSettingsPath()
        {
            return AppPath.getAppPath() + "/res/settings.txt";
        }

        // The key=value lines of a file, as the settings and the strings are written
        public static Dictionary<string, string> readValues(string sPath)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string sLine in File.ReadAllLines(sPath))
            {
                // Lines without '=' are skipped, and only the first '=' splits, so a value may
                // itself contain '='. A repeated key keeps its last value. Example: ' port = 8080
                // ' gives key 'port' and value '8080'.
                int iEqual = sLine.IndexOf('=');
                if (iEqual != -1)
                {
                    values[sLine.Substring(0, iEqual).Trim()] = sLine.Substring(iEqual + 1).Trim();
                }
            }
            return values;
        }

        public static void loadSettings()
        {
            Dictionary<string, string> values = readValues(getSettingsPath());

            // The indexer throws if any of these seven keys is missing, and int.Parse or
            // bool.Parse throw on a malformed value, so loading stops there.
            address = values["address"];
            port = int.Parse(values["port"]);
            password = values["password"];
            preventSleep = bool.Parse(values["preventSleep"]);
            enableRegistry = bool.Parse(values["enableRegistry"]);
            enableSleepTimeout = bool.Parse(values["enableSleepTimeout"]);
            sleepTimeout = int.Parse(values["sleepTimeout"]);
            values.TryGetValue("id", out id);
            values.TryGetValue("key", out key);

            // Made at first start, and kept
            if (String.IsNullOrEmpty(id) || String.IsNullOrEmpty(key))
            {
                Random oRandom = new Random();
                // The upper bound of Next is exclusive, so the id runs from 100000000 to
                // 999999998. The key is the first 16 hex digits of a GUID.
                id = oRandom.Next(100000000, 999999999).ToString();
                key = Guid.NewGuid().ToString("N").Substring(0, 16);
                saveSettings();
            }
        }

        public static void saveSettings()
        {
            // Booleans are written as True or False, which bool.Parse reads back. Each line ends
            // in \n, which File.ReadAllLines splits on.
            File.WriteAllText(getSettingsPath(),
                "address=" + address + "\n"
                + "port=" + port + "\n"
                + "password=" + password + "\n"
                + "preventSleep=" + preventSleep + "\n"
                + "enableRegistry=" + enableRegistry + "\n"
                + "enableSleepTimeout=" + enableSleepTimeout + "\n"
                + "sleepTimeout=" + sleepTimeout + "\n"
                + "id=" + id + "\n"
                + "key=" + key + "\n");
        }

        public static string getKey()
        {
            return key;
        }

        // The licence check. The vendor's activation formula is not part of this program:
        // this stands in for the vendor and refuses every code.
        public static bool activate(int iActivationCode)
        {
            return false;
        }

        public static bool isEvalActivated()
        {
            return false;
        }
    }
}
