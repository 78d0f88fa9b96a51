using System;
using System.IO;

namespace httpserv.Utils
{
    public class AppPath
    {
        // The folder that holds the program and its res/
        public static string getAppPath()
        {
            return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}
