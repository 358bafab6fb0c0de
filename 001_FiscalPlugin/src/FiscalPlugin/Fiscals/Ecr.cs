using FiscalPlugin.PacketInfo;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using System.Runtime.ExceptionServices;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using TcpConnect;
using FiscalPlugin.Interface;
using FiscalPlugin.OwnLogic;
using FiscalPlugin.Fiscals;
using FiscalPlugin.HandlersProperties;
using FiscalPlugin.Fiscals.Krypton;
using FiscalPlugin.Fiscals.MiniFp;
using FiscalPlugin.Fiscals.Exellio;
using FiscalPlugin.Fiscals.Exellio.Answer;
using FiscalPlugin.Fiscals.Exellio.ErrorAnalise;
using FiscalPlugin.Fiscals.Maria;
using FiscalPlugin.Fiscals.Maria.ErrorAnalise;
using FiscalPlugin.Fiscals.Maria.Answer;
using FiscalPlugin.Fiscals.Emulator;
using FiscalPlugin.Fiscals.MG;
using FiscalPlugin.Fiscals.MG.MGAnswerInfo;
using FiscalPlugin.Fiscals.MG.MGErrorAnalyse;
using MgAnswer = FiscalPlugin.Fiscals.MG.MGAnswerInfo;
using PortType = FiscalPlugin.Fiscals.MG.PortType;
namespace FiscalPlugin
{
    public enum ConnectionType
    {
        RS232 = 0,
        ETHERNET = 1,
        HTTP = 2,
    }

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
        ISimplePacket EditPluSimple(ChequeSale sale);
        bool NeedEditPlu { get; set; }
    }
}
