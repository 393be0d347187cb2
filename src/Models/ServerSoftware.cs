/*
 * Lists the server programs the setup wizard can offer and answers, by id, whether a program
 * accepts plugins, mods or both. Each entry's kind drives its capability flags, tag texts and kind
 * label. The static lookups search the built-in list of twelve entries, ignoring case.
 */
using System.Collections.Generic;

namespace ELTARO.Models
{
  /// <summary>安装向导里可选的服务器软件/加载器。</summary>
  public class ServerSoftware
  {
    public string Id { get; set; }
    public string Name { get; set; }
    public string Summary { get; set; }
    public SoftwareKind Kind { get; set; }
    public string Accent { get; set; }      // 卡片强调色（文字用）
    public string Homepage { get; set; }
    public bool NeedsInstaller { get; set; } // Forge/NeoForge：官方为 installer
    /// <summary>
    /// Set on the folia, velocity, waterfall, neoforge and arclight entries in the list below.
    /// </summary>
    public bool Experimental { get; set; }

    /// <summary>
    /// Hybrid counts for both plugins and mods. As a result, arclight is the only entry for which
    /// both properties return true.
    /// </summary>
    public bool SupportsPlugins
    {
      get { return Kind == SoftwareKind.Plugin || Kind == SoftwareKind.Hybrid; }
    }

    public bool SupportsMods
    {
      get { return Kind == SoftwareKind.Mod || Kind == SoftwareKind.Hybrid; }
    }

    public override string ToString() { return Name; }

    /// <summary>界面用的功能标签（带对勾/叉）。</summary>
    public string PluginTag { get { return SupportsPlugins ? "插件 ✓" : "插件 ✗"; } }
    public string ModTag { get { return SupportsMods ? "模组 ✓" : "模组 ✗"; } }
    public string KindText
    {
      get
      {
        // Vanilla, and any value outside the three named cases, falls through to the default
        // label.
        switch (Kind)
        {
          case SoftwareKind.Plugin: return "插件端";
          case SoftwareKind.Mod: return "模组端";
          case SoftwareKind.Hybrid: return "混合端";
          default: return "原版端";
        }
      }
    }

    /// <summary>
    /// An unknown or null id gives false instead of throwing, because Find returns null.
    /// </summary>
    public static bool SupportsPlugin(string id)
    {
      var s = Find(id);
      return s != null && s.SupportsPlugins;
    }

    public static bool SupportsMod(string id)
    {
      var s = Find(id);
      return s != null && s.SupportsMods;
    }

    public static ServerSoftware Find(string id)
    {
      // Linear scan in which the first entry whose id matches, ignoring case, wins. For example,
      // "PAPER" finds paper.
      foreach (var s in All) if (string.Equals(s.Id, id, System.StringComparison.OrdinalIgnoreCase)) return s;
      return null;
    }

    // 默认软件清单（可扩展）
    public static readonly List<ServerSoftware> All = new List<ServerSoftware>
    {
      new ServerSoftware { Id = "vanilla", Name = "Vanilla 原版", Kind = SoftwareKind.Vanilla, Accent = "#7ED957",
        Summary = "Mojang 官方服务端，纯净无任何扩展，性能原始但最稳定。", Homepage = "https://www.minecraft.net/download/server" },
      new ServerSoftware { Id = "paper", Name = "Paper", Kind = SoftwareKind.Plugin, Accent = "#4FB3FF",
        Summary = "最流行的优化型插件服务端，支持 Bukkit/Spigot 插件，自带异步区块加载与防刷屏。", Homepage = "https://papermc.io" },
      new ServerSoftware { Id = "purpur", Name = "Purpur", Kind = SoftwareKind.Plugin, Accent = "#B57BFF",
        Summary = "基于 Paper 的可定制服务端，海量可调游戏机制（TPS 优化、末影珍珠等选项）。", Homepage = "https://purpurmc.org" },
      new ServerSoftware { Id = "folia", Name = "Folia", Kind = SoftwareKind.Plugin, Accent = "#5ED6C8", Experimental = true,
        Summary = "Paper 团队的分区多线程服务端，按区域并行处理，适合大型生存/生电服。", Homepage = "https://papermc.io/software/folia" },
      new ServerSoftware { Id = "leaves", Name = "Leaves", Kind = SoftwareKind.Plugin, Accent = "#8FD16A",
        Summary = "轻量级 Paper 分支，专注性能与原版生电兼容，支持 Bukkit 插件。", Homepage = "https://leavesmc.org" },
      new ServerSoftware { Id = "velocity", Name = "Velocity", Kind = SoftwareKind.Plugin, Accent = "#67D3FF", Experimental = true,
        Summary = "高性能代理端（群组服前端），把多个子服组成网络，支持 Velocity 插件。", Homepage = "https://papermc.io/software/velocity" },
      new ServerSoftware { Id = "waterfall", Name = "Waterfall", Kind = SoftwareKind.Plugin, Accent = "#9FB8D8", Experimental = true,
        Summary = "BungeeCord 的 Paper 分支代理端，适合已有 Bungee 生态的群组服。", Homepage = "https://papermc.io/software/waterfall" },
      new ServerSoftware { Id = "spigot", Name = "Spigot", Kind = SoftwareKind.Plugin, Accent = "#FFB84F",
        Summary = "插件端鼻祖，兼容全部 Bukkit 插件。官方需 BuildTools 构建，ELTARO 会尝试从镜像下载。", Homepage = "https://www.spigotmc.org" },
      new ServerSoftware { Id = "fabric", Name = "Fabric", Kind = SoftwareKind.Mod, Accent = "#D8C48F",
        Summary = "轻量级模组加载器，启动快、模组生态活跃，支持 Carpet/Lithium 等优化模组。", Homepage = "https://fabricmc.net" },
      new ServerSoftware { Id = "forge", Name = "Forge", Kind = SoftwareKind.Mod, Accent = "#5A7FBF", NeedsInstaller = true,
        Summary = "老牌模组平台，拥有最庞大的模组库（如 Create、Twilight Forest 等）。", Homepage = "https://files.minecraftforge.net" },
      new ServerSoftware { Id = "neoforge", Name = "NeoForge", Kind = SoftwareKind.Mod, Accent = "#F0A030", NeedsInstaller = true, Experimental = true,
        Summary = "Forge 的社区继任者，1.20.2+ 模组开发的主流选择。", Homepage = "https://neoforged.net" },
      new ServerSoftware { Id = "arclight", Name = "Arclight", Kind = SoftwareKind.Hybrid, Accent = "#FF6B9D", Experimental = true,
        Summary = "同时运行插件与模组的混合端（Forge + Bukkit），适合整合包服主。", Homepage = "https://arclight.example" }
    };
  }

  /// <summary>
  /// Member order sets the numeric values. Vanilla is zero, so it is the default kind for a new
  /// ServerSoftware.
  /// </summary>
  public enum SoftwareKind { Vanilla, Plugin, Mod, Hybrid }
}
