using System.Collections.Generic;
using System.IO;
using httpserv.Utils;

namespace Util
{
    // The program's strings, from res/lang/en.txt (key=value)
    public class Languages
    {
        static Dictionary<string, string> texts = new Dictionary<string, string>();

        static Languages()
        {
            foreach (string sLine in File.ReadAllLines(AppPath.getAppPath() + "/res/lang/en.txt"))
            {
                int iEqual = sLine.IndexOf('=');
                if (iEqual != -1)
                {
                    texts[sLine.Substring(0, iEqual)] = sLine.Substring(iEqual + 1);
                }
            }
        }

        public static string getText(string key)
        {
            string sText;
            return texts.TryGetValue(key, out sText) ? sText : key;
        }
    }
}
