namespace FiscalPlugin.Fiscals.Mini
{
    /// <summary>
    /// CRC не провевряю
    /// </summary>
    public class MiniReportResult
    {
        public MiniReportResult(byte[] data)
        {

        }
    }
}
