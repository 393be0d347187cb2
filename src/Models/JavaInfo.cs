/*
 * Describes one Java runtime and formats it into a single display line, which also serves as its
 * text form.
 */
namespace ELTARO.Models
{
  /// <summary>一个被发现/登记的 Java 运行时。</summary>
  public class JavaInfo
  {
    public string Path { get; set; }
    public string Version { get; set; }
    public int Major { get; set; }
    public string Vendor { get; set; }

    public string Display
    {
      // Example: version 17.0.2 with major 17 gives "Java 17.0.2  (17)   " followed by the path.
      get { return "Java " + Version + "  (" + Major.ToString() + ")   " + Path; }
    }

    public override string ToString() { return Display; }
  }
}
