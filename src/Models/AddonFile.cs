/*
 * Holds one add-on file's name, enabled flag and byte size, and derives the text and brush that a
 * list row binds to. Every derived property reads only Enabled or Size, so changing those two
 * values is enough to change the row's text and color.
 */
using System.Windows.Media;

namespace ELTARO.Models
{
  /// <summary>mods / plugins 目录中的一个附加组件文件。</summary>
  public class AddonFile
  {
    // 带扩展名的实际文件名，如 "Fabric-API-0.92.jar"
    public string Name { get; set; }
    // 用于界面显示的去扩展名名称（尽量剥离版本号，便于搜索）
    public string DisplayName { get; set; }
    public bool Enabled { get; set; }
    public long Size { get; set; }

    /// <summary>
    /// Both brushes are shared by every instance. Freezing them makes them read-only.
    /// </summary>
    private static readonly Brush EnabledBrush = Frozen(Color.FromRgb(110, 231, 168));
    private static readonly Brush DisabledBrush = Frozen(Color.FromRgb(126, 142, 166));
    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    public string StateText { get { return Enabled ? "已启用" : "已禁用"; } }
    public string SizeText
    {
      get
      {
        // Example: 1,572,864 bytes gives 1.5 MB, 2,048 gives 2 KB, and 500 gives 500 B.
        if (Size >= 1024 * 1024) return (Size / (1024.0 * 1024.0)).ToString("0.0") + " MB";
        if (Size >= 1024) return (Size / 1024.0).ToString("0") + " KB";
        return Size.ToString() + " B";
      }
    }
    /// <summary>按钮文案（表达"点了之后会变成什么"）。</summary>
    public string ToggleText { get { return Enabled ? "禁用" : "启用"; } }
    /// <summary>状态胶囊的颜色（冻结过的画刷，避免每帧分配）。</summary>
    public Brush StateColor { get { return Enabled ? EnabledBrush : DisabledBrush; } }
  }
}
