/*
 * Declares how the plugin reaches a cash register (COM port, Ethernet or HTTP) and which device
 * family it drives. It also adds an optional capability for devices that can change a position
 * already programmed into them.
 */
using FiscalPlugin.PacketInfo;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using System.Runtime.ExceptionServices;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using Resto.Front.Api.Exceptions;
using FiscalPlugin.Fiscals;
using FiscalPlugin.HandlersProperties;
using FiscalPlugin.Fiscals.Krypton;
using FiscalPlugin.Fiscals.Exellio;
using FiscalPlugin.Fiscals.Maria;
using FiscalPlugin.Fiscals.Maria.Answer;
using FiscalPlugin.Fiscals.Emulator;
using FiscalPlugin.Fiscals.MG;
namespace FiscalPlugin
{
    public enum ConnectionType
    {
        COM = 0,
        ETHERNET = 1,
        HTTP = 2,
    }

    /// <summary>
    /// Values are explicit, and Emulator sits at 100, well apart from the device values 0 to 5.
    /// </summary>
    public enum FiscalType
    {
        MiniFp = 0,
        Krypton = 1,
        Exellio = 2,
        Maria = 3,
        MariaTcp = 4,
        MG = 5,
        Emulator = 100,
    }

    /// <summary>
    /// Определяет наличие функции изменения запрограммированной позиции в устройстве. 
    /// Для ККТ которые могут менять запрограммированные позиции самостоятельно.
    /// </summary>
    public interface ICanChangeProgramedArticle
    {
        /// <summary>
        /// Returns the packet that changes an already programmed position so that it matches the
        /// given sale line.
        /// </summary>
        ISimplePacket EditPluSimple(ChequeSale sale);
        /// <summary>
        /// Settable flag that says whether that edit is needed; the implementing device class holds
        /// its value.
        /// </summary>
        bool NeedEditPlu { get; set; }
    }
}
