/*
 * Carries the launcher-wide settings, with defaults set in the constructor. It also resolves the
 * per-user data folder that holds the settings file. On first access it creates that folder or
 * moves an older folder into its place.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ELTARO.Models
{
  /// <summary>启动器级别的持久化配置（存于 %AppData%\ELTARO\settings.json）。</summary>
  public class AppSettings
  {
    public List<ServerInstance> Servers { get; set; }
    public List<string> JavaPaths { get; set; }      // 手动添加/扫描到的 Java 列表
    public string DefaultJavaPath { get; set; }
    public string Language { get; set; }             // "zh-CN" / "en-US"
    public UpdateMode UpdateMode { get; set; }
    public string UpdateFeedUrl { get; set; }
    public bool TrustSelfSignedRelay { get; set; }

    public AppSettings()
    {
      Servers = new List<ServerInstance>();
      JavaPaths = new List<string>();
      Language = "zh-CN";
      UpdateMode = UpdateMode.Prompt;
      UpdateFeedUrl = DefaultUpdateFeed;
      TrustSelfSignedRelay = true;
    }

    public const string DefaultUpdateFeed =
      "https://updates.example/updates/latest.json";

    public static string AppDataDir
    {
      get
      {
        string baseDir = Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData);
        string dir = Path.Combine(baseDir, "ELTARO");

        // 项目原为 MSLP/CSL，改名 ELTARO 后曾出现同时存在两个目录的情况
        //（旧目录仍被占用时新建 ELTARO）。这里把最新的旧目录自动迁移进来，
        // 避免用户配置"丢失"。
        if (!Directory.Exists(dir))
        {
          // Runs only when the folder is missing. CSL is tried before MSLP, and the first one that
          // moves successfully becomes the folder and ends the loop.
          foreach (string legacy in new[] { "CSL", "MSLP" })
          {
            string old = Path.Combine(baseDir, legacy);
            if (!Directory.Exists(old)) continue;
            // A move that throws is ignored and the next candidate is tried.
            try { Directory.Move(old, dir); break; }
            catch { /* 旧目录被占用则跳过，继续查下一个 */ }
          }
        }

        // Runs after the move attempts, so an absent or failed move still yields an empty folder.
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        return dir;
      }
    }

    public static string SettingsPath
    {
      // Each read recomputes AppDataDir, so reading this path can create or move the folder as a
      // side effect.
      get { return Path.Combine(AppDataDir, "settings.json"); }
    }
  }
}
