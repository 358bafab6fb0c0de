/*
 * Stands in for a real register without any device behind it. Status, serial number and time are
 * fixed values or the local clock. SendRequest only logs the bytes of each Maria packet and
 * returns null, so every request helper here returns null. Packets come from the creator passed to
 * the constructor. Several helpers cast it to EmulatorCommandCreator, so the handler has to be
 * built with that creator. Port setup, error parsing and unlocking throw NotSupportedException.
 */
using FiscalPlugin;
using FiscalPlugin.Fiscals;
using FiscalPlugin.Fiscals.Emulator;
using FiscalPlugin.Fiscals.Exellio;
using FiscalPlugin.Fiscals.Krypton;
using FiscalPlugin.Fiscals.Maria;
using FiscalPlugin.Fiscals.Maria.Answer;
using FiscalPlugin.HandlersProperties;
using FiscalPlugin.PacketInfo;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Exceptions;
using System;
using System.Text;


namespace FiscalPlugin.Fiscals.Emulator
{
    public class EmulatorCommandHandler : CommandHandler, ICanSaleWithoutArticleProgramming, INoSeparateDiscountRequests
    {
        public EmulatorCommandHandler(CommandCreatorBase commandCreator) : base(commandCreator)
        {
        }

        /// <summary>
        /// Always false, so sales never go through article programming; setting it throws.
        /// </summary>
        public bool NeedArticleProgramming { get => false; set => throw new NotSupportedException(); }

        public override CashRegisterResult GetCashRegisterResult()
        {
            // The serial number matches GetSerialNumber, the last argument is the current local
            // time as text, and Success is forced to true.
            return new CashRegisterResult(null, null, null, "ПМ200200200", null, null, null, DateTime.Now.ToString()) { Success = true };
        }

        public override CashRegisterStatus GetCashRegisterStatus()
        {
            return new CashRegisterStatus();
        }

        public override DateTime GetDateTime()
        {
            return DateTime.Now;
        }

        public override string GetSerialNumber()
        {
            return "ПМ200200200";
        }

        public override bool ParseError(byte[] data)
        {
            // No device ever answers, so there is no error data to parse.
            throw new NotSupportedException();
        }

        public override void PrepareSaleName(ChequeSale sale)
        {
            if (sale == null)
                return;
            string code;

            // Strips the UKTZED code from the name; the extracted code goes to TaricCode only when
            // TaricCode is still empty.
            sale.Name = sale.GetNameWithoutCodeUKTZED(out code);

            if (code != null)
                if (string.IsNullOrEmpty(sale.TaricCode))
                    sale.TaricCode = code;

            if (sale.CommodityMark.IsExciseStamp())
            {
                // Lines with an excise stamp must have a whole quantity of at most 6; for example,
                // 1.5 or 7 throws a DeviceException with a Ukrainian message.
                if ((sale.Amount.Value % 1) != 0 || sale.Amount.Value > 6)
                {
                    throw new DeviceException("Дана модель РРО має такі обмеження для позицій з доданою акцизною маркою:\r\n" +
                                                "- дозволено тільки цілу кількість одиниць\r\n" +
                                                "- в одному рядку не більше 6 одиниць");
                }
            }
        }

        public override ISimplePacket SendRequest(ISimplePacket packet)
        {
            // Expects a MariaSimplePacket; any other packet type leaves maria null.
            var maria = packet as MariaSimplePacket;

            // Logs the data payload decoded as code page 866, then the whole frame decoded as
            // 1251.
            Logger.GetLogger().Info(Encoding.GetEncoding(866).GetString(maria.Data));
            Logger.GetLogger().Info(Encoding.GetEncoding(1251).GetString(maria.GetBytes()));

            return null;
        }

        public override void SetPort(ConnectionPort _port)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Отменить открытый чек. В случае не открытого чека ошибки не будет
        /// </summary>
        public override bool TryCancelOpenedCheque()
        {
            // The result of SendRequest is ignored, and the method always reports success.
            SendRequest(commandCreator.TryCancelOpenedCheque());
            return true;
        }

        public override bool TrySendDataAndUnlockFiscal()
        {
            throw new NotSupportedException();
        }

        public ISimplePacket ChequeSumsRoundSet(ChequeTask chequeTask)
        {
            // The cast throws InvalidCastException if the handler was built with a different
            // creator.
            return SendRequest(((EmulatorCommandCreator)commandCreator).SetChequeSumsRounding());
        }

        public ISimplePacket SetTaxSchemeBeforeSale(ChequeSale item)
        {
            // The creator reads two digits from TaxId, so ids shorter than two are skipped; for
            // example, "12" is sent as the letters А then Б.
            if (item.TaxId.Length <= 1)
                return null;

            return SendRequest(((EmulatorCommandCreator)commandCreator).SetTaxSchemeBeforeSale(item.TaxId));
        }

        public ISimplePacket ChequeSumsRoundActivate(ChequeTask chequeTask)
        {
            return SendRequest(((EmulatorCommandCreator)commandCreator).ActivateRounding());
        }
        public ISimplePacket SetExciseStamp(ChequeSale item)
        {
            // An empty mark, or one that is not an excise stamp, sends nothing; the method returns
            // null either way.
            if (!string.IsNullOrEmpty(item.CommodityMark))
            {
                if (item.CommodityMark.IsExciseStamp())
                    SendRequest(commandCreator.SetExciseStamp(item.CommodityMark));
            }
            return null;
        }
    }
}
