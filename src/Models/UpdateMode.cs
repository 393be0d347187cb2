/*
 * Lists the three update-check behaviours the settings can hold. AppSettings starts at Prompt.
 */
namespace ELTARO.Models
{
  public enum UpdateMode
  {
    /// <summary>关闭自动检查。</summary>
    Off,
    /// <summary>发现新版本时提示用户。</summary>
    Prompt,
    /// <summary>静默下载并安装更新。</summary>
    Auto
  }
}
