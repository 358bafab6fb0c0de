/*
 * Reuses the Maria command creator unchanged for the TCP variant.
 */
namespace FiscalPlugin.Fiscals.MariaTcp
{
    public class MariaTcpCommandCreator : Maria.MariaCommandCreator
    {
        public MariaTcpCommandCreator() : base()
        {
        }
    }

}
