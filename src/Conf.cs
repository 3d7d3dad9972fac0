/*
 * Keeps settings as key=value lines in a UTF-8 file under the user's application data folder, with
 * each value stored as Base64 of its UTF-8 bytes. Get scans the lines and returns the first key
 * that matches. Set reads every pair, replaces one, and rewrites the whole file. Other values are
 * copied back still encoded. All I/O errors are swallowed, so reads fall back to the default and
 * writes are silently lost.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace UnitAgent
{
    /// <summary>本地配置：%AppData%\UNIT\unit_agent.ini</summary>
    internal static class Conf
    {
        static string Path
        {
            get
            {
                return System.IO.Path.Combine(Folder(), "unit_agent.ini");
            }
        }
        /// <summary>
        /// If the application data folder cannot be found or created, the current directory is used
        /// instead.
        /// </summary>
        static string Folder()
        {
            try
            {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "UNIT");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
            catch { return Environment.CurrentDirectory; }
        }
        public static string Get(string key, string def)
        {
            try
            {
                if (!File.Exists(Path)) return def;
                foreach (string ln in File.ReadAllLines(Path))
                {
                    int i = ln.IndexOf('=');
                    // The split is at the first '=', so Base64 padding in the value stays intact.
                    // Lines that start with '=' have no key and are skipped.
                    if (i > 0 && ln.Substring(0, i).Trim() == key) return Decode(ln.Substring(i + 1).Trim());
                }
            }
            catch { }
            return def;
        }
        public static void Set(string key, string val)
        {
            try
            {
                Dictionary<string, string> m = new Dictionary<string, string>();
                if (File.Exists(Path))
                    foreach (string ln in File.ReadAllLines(Path))
                    {
                        int i = ln.IndexOf('=');
                        // When a key appears twice, the later line wins and only one copy is
                        // written back.
                        if (i > 0) m[ln.Substring(0, i).Trim()] = ln.Substring(i + 1).Trim();
                    }
                // A null value is stored as an empty string.
                m[key] = Encode(val ?? "");
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in m) sb.AppendLine(kv.Key + "=" + kv.Value);
                File.WriteAllText(Path, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
        // 简单混淆，避免明文（非加密）
        static string Encode(string s) { try { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); } catch { return ""; } }
        /// <summary>
        /// Text that is not valid Base64 is returned unchanged, so a value typed in plain text by
        /// hand still reads back.
        /// </summary>
        static string Decode(string s) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); } catch { return s; } }
    }
}
