/*
 * Holds one version record with its type and optional loader, and derives a release flag, a type
 * label and a display string.
 */
namespace ELTARO.Models
{
  /// <summary>从 version_manifest.json 读到的一条版本记录。</summary>
  public class VersionEntry
  {
    public string Id { get; set; }       // 如 1.21.4
    public string Type { get; set; }     // release / snapshot
    public string Loader { get; set; }   // Forge/NeoForge 的配套版本（可选）
    public string Note { get; set; }     // 备注（如 Beta 等）

    public VersionEntry() { Type = "release"; }

    public VersionEntry(string id, string type)
    {
      Id = id;
      // A null type becomes release, matching the parameterless constructor.
      Type = type ?? "release";
    }

    public bool IsRelease
    {
      get { return string.Equals(Type, "release", System.StringComparison.OrdinalIgnoreCase); }
    }

    public string TypeText
    {
      // Any type other than release is labelled as a snapshot, whether or not it really is one.
      get { return IsRelease ? "正式版" : "快照"; }
    }

    public string Display
    {
      // Example: 1.20.1 with loader 47.2.0 shows "1.20.1   (47.2.0)". Without a loader, only the
      // id is shown.
      get { return string.IsNullOrEmpty(Loader) ? Id : Id + "   (" + Loader + ")"; }
    }

    public override string ToString() { return Display; }
  }
}
