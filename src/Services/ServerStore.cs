/*
 * Holds the launcher settings in the static Current and writes them as indented JSON. Load
 * replaces Current, while AddOrUpdate and Remove edit its server list under Gate before calling
 * Save.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using ELTARO.Models;
using Newtonsoft.Json;

namespace ELTARO.Services
{
    /// <summary>启动器配置与服务器列表的读写（AppSettings.SettingsPath）。</summary>
    public static class ServerStore
    {
        /// <summary>
        /// Serialises edits of Current.Servers and the file writes in Save.
        /// </summary>
        static readonly object Gate = new object();

        public static AppSettings Current { get; private set; } = new AppSettings();

        /// <summary>
        /// 读取配置；文件损坏或无法读取时使用默认配置，不影响程序启动。
        /// 已登记的服务器会用当前识别逻辑补全版本与核心信息，有变化时立即保存。
        /// </summary>
        public static void Load()
        {
            AppSettings loaded = null;
            try
            {
                string path = AppSettings.SettingsPath;
                if (File.Exists(path)) loaded = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(path, Encoding.UTF8));
            }
            catch { loaded = null; }
            // From here on, Current never has null Servers or JavaPaths lists, whatever the file
            // contained.
            if (loaded == null) loaded = new AppSettings();
            if (loaded.Servers == null) loaded.Servers = new List<ServerInstance>();
            if (loaded.JavaPaths == null) loaded.JavaPaths = new List<string>();
            // Assigned before enrichment because Save serialises Current.
            Current = loaded;

            bool changed = false;
            foreach (var inst in loaded.Servers)
                if (Importer.EnrichMetadata(inst)) changed = true;
            // Saved at most once, however many servers changed.
            if (changed) Save();
        }

        /// <summary>先写临时文件再替换，避免写到一半时留下损坏的配置。</summary>
        public static void Save()
        {
            lock (Gate)
            {
                string path = AppSettings.SettingsPath;
                string temp = path + ".tmp";
                // Written without a byte order mark; Load reads it back as UTF-8.
                File.WriteAllText(temp, JsonConvert.SerializeObject(Current, Formatting.Indented), new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
            }
        }

        /// <summary>按 Id 替换已有记录，没有则追加，然后保存。</summary>
        public static void AddOrUpdate(ServerInstance inst)
        {
            lock (Gate)
            {
                int i = Current.Servers.FindIndex(s => s.Id == inst.Id);
                if (i >= 0) Current.Servers[i] = inst; else Current.Servers.Add(inst);
            }
            // Save takes Gate again itself; the lock above only covers the list edit.
            Save();
        }

        public static void Remove(ServerInstance inst)
        {
            // Removes every entry with that Id, not just the first.
            lock (Gate) { Current.Servers.RemoveAll(s => s.Id == inst.Id); }
            Save();
        }
    }
}
