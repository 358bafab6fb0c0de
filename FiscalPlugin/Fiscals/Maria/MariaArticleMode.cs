/*
 * Lists the ways a Maria device registers a sale article, with Unknown at 10, apart from the three
 * modes.
 */
using FiscalPlugin.PacketInfo;

namespace FiscalPlugin.Fiscals.Maria
{
    public enum MariaArticleMode: byte
    {
        RegistrationNew = 0,
        UseProgrammed = 1,
        RegistrationNewByAccountingCodes = 2,
        Unknown = 10,
    }
}
