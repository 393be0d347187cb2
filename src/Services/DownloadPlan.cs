/*
 * A plain data holder with no logic of its own; callers set its properties to describe one server
 * file download.
 */
namespace ELTARO.Services
{
    /// <summary>一次服务端下载的计划：文件名、首选地址、备用地址，以及是否为需要运行的安装器。</summary>
    public class DownloadPlan
    {
        public string FileName { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// No default is assigned, so this stays null unless a caller sets it.
        /// </summary>
        public string FallbackUrl { get; set; }
        /// <summary>Forge / NeoForge 的 installer，下载后需以 --installServer 运行。</summary>
        public bool IsInstaller { get; set; }
        /// <summary>安装器的附加说明，"server" 表示安装服务端。</summary>
        public string PostNote { get; set; }
    }
}
