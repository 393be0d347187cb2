/*
 * Describes one build choice for a version picker and turns its recommended flag and channel into
 * a short badge string for binding.
 */
using System;

namespace ELTARO.Models
{
  /// <summary>版本预设下拉中的一个可选构建（游戏版本 + 加载器版本）。</summary>
  public class BuildOption
  {
    public string Id { get; set; }         // 客户端识别的 MC 版本号
    public string Label { get; set; }      // 下拉显示的简短名
    public string Note { get; set; }       // 下拉里括号内的补充说明
    public string Channel { get; set; }    // release / beta / alpha
    public string Extra { get; set; }      // 加载器版本，如 "35.0.187"
    public bool Recommended { get; set; }

    // 供界面绑定的派生属性（保持为字符串，避免转换器）
    public string BadgeText
    {
      get
      {
        // Recommended takes priority over the channel. A null or unknown channel gives an empty
        // badge, so HasBadge is false.
        if (Recommended) return "推荐";
        if (string.Equals(Channel, "beta", StringComparison.OrdinalIgnoreCase)) return "测试";
        if (string.Equals(Channel, "alpha", StringComparison.OrdinalIgnoreCase)) return "实验";
        return string.Empty;
      }
    }
    public bool HasBadge { get { return BadgeText.Length > 0; } }

    /// <summary>
    /// Shows the short label when the item is rendered as text.
    /// </summary>
    public override string ToString() { return Label; }
  }
}
