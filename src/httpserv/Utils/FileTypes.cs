/*
 * Maps a file extension to a MIME type and an icon name using a fixed table. The lookup ignores
 * leading dots and letter case, and an unknown or null extension falls back to a generic binary
 * type with the file icon.
 */
using System.Collections.Generic;

namespace httpserv.Utils
{
    public class FileTypes
    {
        // extension: MIME type and icon (a file name in res/public/img/)
        static Dictionary<string, string[]> types = new Dictionary<string, string[]>()
        {
            { "jpg", new string[] { "image/jpeg", "image.png" } },
            { "jpeg", new string[] { "image/jpeg", "image.png" } },
            { "png", new string[] { "image/png", "image.png" } },
            { "gif", new string[] { "image/gif", "image.png" } },
            { "bmp", new string[] { "image/bmp", "image.png" } },
            { "mp3", new string[] { "audio/mpeg", "audio.png" } },
            { "wma", new string[] { "audio/x-ms-wma", "audio.png" } },
            { "wav", new string[] { "audio/wav", "audio.png" } },
            { "m4a", new string[] { "audio/mp4", "audio.png" } },
            { "ogg", new string[] { "audio/ogg", "audio.png" } },
            { "mp4", new string[] { "video/mp4", "video.png" } },
            { "3gp", new string[] { "video/3gpp", "video.png" } },
            { "avi", new string[] { "video/x-msvideo", "video.png" } },
            { "wmv", new string[] { "video/x-ms-wmv", "video.png" } },
            { "txt", new string[] { "text/plain", "document.png" } },
            { "htm", new string[] { "text/html", "document.png" } },
            { "html", new string[] { "text/html", "document.png" } },
            { "xml", new string[] { "text/xml", "document.png" } },
            { "css", new string[] { "text/css", "document.png" } },
            { "js", new string[] { "application/javascript", "document.png" } },
            { "pdf", new string[] { "application/pdf", "document.png" } },
            { "doc", new string[] { "application/msword", "document.png" } },
            { "xls", new string[] { "application/vnd.ms-excel", "document.png" } },
            { "zip", new string[] { "application/zip", "file.png" } },
        };

        /// <summary>
        /// Returns the table's own array for a known extension and a new one otherwise. Index 0
        /// holds the MIME type and index 1 the icon.
        /// </summary>
        static string[] getType(string ext)
        {
            string[] asType;
            // TrimStart removes every leading dot and ToLower folds case, so '.JPG' finds 'jpg'
            // and gives image/jpeg. An empty string or '.' finds nothing.
            if (ext != null && types.TryGetValue(ext.TrimStart('.').ToLower(), out asType))
            {
                return asType;
            }
            // application/octet-stream marks bytes of no known type, which browsers usually
            // download rather than display.
            return new string[] { "application/octet-stream", "file.png" };
        }

        public static string GetMimeType(string ext)
        {
            return getType(ext)[0];
        }

        public static string GetIcon(string ext)
        {
            return getType(ext)[1];
        }
    }
}
