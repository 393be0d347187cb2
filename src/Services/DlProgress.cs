namespace ELTARO.Services
{
    /// <summary>下载进度：已接收与总字节数、速度（字节/秒）与完成比例（总量未知时为 -1）。</summary>
    public class DlProgress
    {
        public long Received { get; set; }
        public long Total { get; set; }
        public double Speed { get; set; }
        public double Fraction { get; set; }
    }
}
