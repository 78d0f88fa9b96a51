/*
 * Looks up the program's display strings by key from a key=value file read once; a key with no
 * entry comes back unchanged as its own text.
 */
using System.Collections.Generic;
using httpserv.Utils;

namespace Util
{
    // The program's strings, from res/lang/en.txt (key=value)
    public class Languages
    {
        static Dictionary<string, string> texts = Settings.readValues(AppPath.getAppPath() + "/res/lang/en.txt");

        public static string getText(string key)
        {
            string sText;
            return texts.TryGetValue(key, out sText) ? sText : key;
        }
    }
}
