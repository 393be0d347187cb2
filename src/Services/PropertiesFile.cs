/*
 * Reads a key=value text file into memory once and answers lookups from that copy. Every Set
 * rereads the file, edits or appends one line and writes it back, leaving other lines and comments
 * as they were.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ELTARO.Services
{
    /// <summary>
    /// server.properties / eula.txt 这类 key=value 文件。Set 会保留其它行与注释，并且每次都立即写回文件。
    /// </summary>
    public class PropertiesFile
    {
        /// <summary>
        /// UTF-8 without a byte order mark, used for both reading and writing.
        /// </summary>
        static readonly Encoding Utf8 = new UTF8Encoding(false);
        readonly string _path;
        List<string> _lines;

        public PropertiesFile(string path)
        {
            _path = path;
            _lines = Read();
        }

        List<string> Read()
        {
            // A missing or unreadable file yields an empty list, so every lookup returns its
            // default.
            try { if (File.Exists(_path)) return new List<string>(File.ReadAllLines(_path, Utf8)); }
            catch { }
            return new List<string>();
        }

        int IndexOf(string key)
        {
            for (int i = 0; i < _lines.Count; i++)
            {
                string t = _lines[i].TrimStart();
                // Blank lines and lines starting with # or ! are never matched as keys.
                if (t.Length == 0 || t[0] == '#' || t[0] == '!') continue;
                int eq = t.IndexOf('=');
                // The key is the trimmed text before the first '=': "  server-port = 25565"
                // matches server-port. A line starting with '=' is skipped, and only the first
                // match counts.
                if (eq > 0 && t.Substring(0, eq).Trim() == key) return i;
            }
            return -1;
        }

        public string Get(string key, string def)
        {
            int i = IndexOf(key);
            if (i < 0) return def;
            string t = _lines[i];
            // Everything after the first '=' is the value, so "motd=a=b" gives "a=b".
            return t.Substring(t.IndexOf('=') + 1).Trim();
        }

        public int GetInt(string key, int def)
        {
            int v;
            // A missing key passes null to TryParse, which fails, so def is returned.
            return int.TryParse(Get(key, null), out v) ? v : def;
        }

        public bool GetBool(string key, bool def)
        {
            bool v;
            return bool.TryParse(Get(key, null), out v) ? v : def;
        }

        /// <summary>先重新读取文件（其它实例可能已写过），再替换或追加该键并写回。</summary>
        public void Set(string key, string value)
        {
            // Rereading discards this instance's earlier copy, so changes written by others since
            // then are kept.
            _lines = Read();
            // A null value writes "key="; a replaced line loses its original spacing.
            string line = key + "=" + (value ?? "");
            int i = IndexOf(key);
            if (i >= 0) _lines[i] = line; else _lines.Add(line);
            string dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(_path, _lines, Utf8);
        }

        /// <summary>目录中还没有 server.properties 时写入一份默认配置；已有则不动。</summary>
        public static void EnsureDefault(string dir)
        {
            string path = Path.Combine(dir, "server.properties");
            if (File.Exists(path)) return;
            Directory.CreateDirectory(dir);
            File.WriteAllLines(path, new[]
            {
                "#Minecraft server properties",
                "motd=A Minecraft Server",
                "server-port=25565",
                "max-players=20",
                "online-mode=true",
                "gamemode=survival",
                "difficulty=easy",
                "pvp=true",
                "spawn-protection=16",
                "enable-command-block=false",
                "level-name=world"
            }, Utf8);
        }

        /// <summary>在 eula.txt 中写入 eula=true。</summary>
        public static void AcceptEula(string dir)
        {
            // Creates eula.txt and its directory if they are missing.
            new PropertiesFile(Path.Combine(dir, "eula.txt")).Set("eula", "true");
        }
    }
}
