/*
 * Describes one managed server: where it lives, what software and version it runs, how Java starts
 * it, and its memory, port and encoding settings. The constructor fills in a fresh unique id and
 * working defaults. The derived properties build file paths, a version label, a start-file check
 * and the Java argument string from those fields.
 */
using System;
using System.IO;

namespace ELTARO.Models
{
  /// <summary>
  /// Jar mode starts the server with -jar and JarPath. ArgsFile mode passes ArgsFilePath as an @
  /// argument file instead.
  /// </summary>
  public enum LaunchMode { Jar, ArgsFile }

  /// <summary>一个被管理的服务器实例。</summary>
  public class ServerInstance
  {
    public string Id { get; set; }                 // 内部唯一标识
    public string Name { get; set; }               // 用户自定义名称
    public string Directory { get; set; }          // 服务器根目录
    public string SoftwareId { get; set; }         // 软件类型（如 "paper"），决定能否装插件
    public string SoftwareName { get; set; }       // 软件显示名（如 "Paper"）
    public string McVersion { get; set; }          // Minecraft 版本
    public string LoaderVersion { get; set; }      // 加载器版本
    public string JarPath { get; set; }            // server.jar 绝对路径
    public string ArgsFilePath { get; set; }       // win_args.txt 绝对路径
    public LaunchMode Mode { get; set; }
    public string JavaPath { get; set; }           // "" 表示自动查找
    public int MinMemoryMb { get; set; }
    public int MaxMemoryMb { get; set; }
    public string JvmArgs { get; set; }            // 附加 JVM 参数
    public int Port { get; set; }                  // server.properties 中的 server-port
    public string OutputEncoding { get; set; }     // 子进程输出编解码（"UTF-8" 或 "GBK"）
    public string InputEncoding { get; set; }      // 向子进程写命令的编码
    public DateTime CreatedUtc { get; set; }
    public DateTime LastRunUtc { get; set; }
    public bool AutoRestart { get; set; }

    public ServerInstance()
    {
      // The N format gives 32 hex digits without hyphens.
      Id = Guid.NewGuid().ToString("N");
      Name = "新的服务器";
      MinMemoryMb = 1024;
      MaxMemoryMb = 4096;
      Port = 25565;
      Mode = LaunchMode.Jar;
      OutputEncoding = "UTF-8";
      InputEncoding = "UTF-8";
      CreatedUtc = DateTime.UtcNow;
    }

    public string PropertiesPath
    {
      // A null Directory falls back to an empty string, which gives a relative path instead of
      // throwing.
      get { return Path.Combine(Directory ?? "", "server.properties"); }
    }

    public string EulaPath
    {
      get { return Path.Combine(Directory ?? "", "eula.txt"); }
    }

    public string VersionText
    {
      get
      {
        // Example: 1.21.4 with Paper and no loader gives "1.21.4  ·  Paper". SoftwareId is used
        // only when SoftwareName is null.
        string v = (McVersion ?? "?") + "  ·  " + (SoftwareName ?? SoftwareId ?? "?");
        if (!string.IsNullOrEmpty(LoaderVersion)) v += " " + LoaderVersion;
        return v;
      }
    }

    public bool JarExists
    {
      get
      {
        // In ArgsFile mode only the args file is checked, and JarPath is ignored.
        if (Mode == LaunchMode.ArgsFile)
          return File.Exists(ArgsFilePath);
        return !string.IsNullOrEmpty(JarPath) && File.Exists(JarPath);
      }
    }

    /// <summary>
    /// 生成传给 java 的完整启动参数（不含 java 可执行文件本身），便于日志展示。
    /// 例如: -Xms1024M -Xmx4096M -jar "path\server.jar" nogui
    ///      -Xms1024M -Xmx4096M @"path\win_args.txt" nogui
    /// </summary>
    public string BuildCommandLine()
    {
      string mem = "-Xms" + MinMemoryMb.ToString() + "M " +
                   "-Xmx" + MaxMemoryMb.ToString() + "M";
      // Extra JVM arguments are trimmed and placed between the memory flags and the start target.
      // Whitespace-only input adds nothing.
      string extra = string.IsNullOrWhiteSpace(JvmArgs) ? "" : " " + JvmArgs.Trim();

      // Paths are wrapped in quotes so that directories containing spaces stay a single argument.
      if (Mode == LaunchMode.ArgsFile)
        return mem + extra + " @\"" + ArgsFilePath + "\" nogui";
      return mem + extra + " -jar \"" + JarPath + "\" nogui";
    }

    /// <summary>与 BuildCommandLine 保持一致的别名。</summary>
    public string BuildArgsString()
    {
      return BuildCommandLine();
    }
  }
}
