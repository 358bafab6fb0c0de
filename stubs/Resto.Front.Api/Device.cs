// Stand-in for iikoFront's plug-in API (Resto.Front.Api): device settings, tasks and results.
// Only the types and members the plug-in uses; plain data, it grants and checks nothing.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public enum State { Creation, Connecting, Ready, Disconnecting, Error, Failed }
}

namespace Resto.Front.Api.Data.Device.Settings
{
    public class DeviceSettings
    {
        public string Code { get; set; }
        public string FriendlyName { get; set; }
        public List<DeviceSetting> Settings { get; set; } = new List<DeviceSetting>();
    }

    public class CashRegisterSettings : DeviceSettings
    {
        public DeviceNumberSetting Font0Width { get; set; }
        public DeviceCustomEnumSetting OfdProtocolVersion { get; set; }
        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentTypes { get; set; }
        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems { get; set; }
    }

    public abstract class DeviceSetting
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public enum DeviceNumberSettingKind { Integer, Decimal }

    public class DeviceNumberSetting : DeviceSetting
    {
        public decimal? Value { get; set; }
        public decimal MinValue { get; set; }
        public decimal MaxValue { get; set; }
        public DeviceNumberSettingKind SettingKind { get; set; }
    }

    public class DeviceStringSetting : DeviceSetting
    {
        public string Value { get; set; }
        public int MaxLength { get; set; }
    }

    public class DeviceBooleanSetting : DeviceSetting
    {
        public bool Value { get; set; }
    }

    public class DeviceCustomEnumSetting : DeviceSetting
    {
        public bool IsList { get; set; }
        public List<DeviceCustomEnumSettingValue> Values { get; set; } = new List<DeviceCustomEnumSettingValue>();
    }

    public class DeviceCustomEnumSettingValue
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public bool IsDefault { get; set; }
    }

    public class FiscalRegisterPaymentType
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class FiscalRegisterTaxItem
    {
        public FiscalRegisterTaxItem(string id, bool isDefault, bool isEnabled, decimal rate, string name)
        {
            Id = id; IsDefault = isDefault; IsEnabled = isEnabled; Rate = rate; Name = name;
        }
        public string Id { get; }
        public bool IsDefault { get; }
        public bool IsEnabled { get; }
        public decimal Rate { get; }
        public string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public class BillTask
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public bool IsRefund { get; set; }
        public decimal ResultSum { get; set; }
        public decimal? RoundSum { get; set; }
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
        public string TextAfterCheque { get; set; }
    }

    public class ChequeTask : BillTask
    {
        public decimal CashPayment { get; set; }
        public List<ChequePayment> CashPayments { get; set; } = new List<ChequePayment>();
        public List<ChequePayment> CardPayments { get; set; } = new List<ChequePayment>();
        public List<Guid> PrepaymentIds { get; set; } = new List<Guid>();
        public Guid? PrepaymentId { get; set; }
    }

    public class ChequeSale
    {
        public Guid ProductId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public decimal? Amount { get; set; }
        public decimal? Price { get; set; }
        public decimal? Sum { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? IncreaseSum { get; set; }
        public string TaxId { get; set; }
        public string TaricCode { get; set; }
        public string CommodityCode { get; set; }
        public string CommodityMark { get; set; }
        public string Comment { get; set; }
    }

    public class ChequePayment
    {
        public decimal Sum { get; set; }
        public string PaymentRegisterId { get; set; }
        public string Comment { get; set; }
    }

    public class CommandParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class CommandExecute
    {
        public string Name { get; set; }
        public List<CommandParameter> Parameters { get; set; } = new List<CommandParameter>();
    }

    public enum CashRegisterStatusField { SessionStatus, OfdDocumentNumber }

    public class CustomerDisplayTextTask { }
    public class CorrectionTask { }
    public class CheckFfd12MarkingTask { }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class CashRegisterResult
    {
        public CashRegisterResult(decimal? cashSum, decimal? totalIncomeSum, int? session, string serialNumber,
            int? documentNumber, int? saleNumber, int? billNumber = null, string date = null)
        {
            CashSum = cashSum; TotalIncomeSum = totalIncomeSum; Session = session; SerialNumber = serialNumber;
            DocumentNumber = documentNumber; SaleNumber = saleNumber; BillNumber = billNumber; Date = date;
        }
        public bool Success { get; set; }
        public decimal? CashSum { get; set; }
        public decimal? TotalIncomeSum { get; set; }
        public int? Session { get; set; }
        public string SerialNumber { get; set; }
        public int? DocumentNumber { get; set; }
        public int? SaleNumber { get; set; }
        public int? BillNumber { get; set; }
        public string Date { get; set; }
        public string Message { get; set; }

        public override string ToString() =>
            $"Success={Success} CashSum={CashSum} TotalIncomeSum={TotalIncomeSum} Session={Session} SerialNumber={SerialNumber} DocumentNumber={DocumentNumber} SaleNumber={SaleNumber} BillNumber={BillNumber} Date={Date}";
    }

    public class CashRegisterStatus
    {
        public int? SessionStatus { get; set; }
        public string OfdDocumentNumber { get; set; }

        public override string ToString() => $"SessionStatus={SessionStatus} OfdDocumentNumber={OfdDocumentNumber}";
    }

    public class DeviceInfo
    {
        public DeviceSettings Settings { get; set; }
        public State State { get; set; }
        public string Comment { get; set; }
    }

    public class DirectIoResult
    {
        public string Message { get; set; }
    }

    public class CashRegisterDriverParameters
    {
        public bool CanPrintText { get; set; }
        public bool SupportsPayInAfterSessionClose { get; set; }
        public bool CanPrintBarcode { get; set; }
        public bool CanPrintQRCode { get; set; }
        public bool CanUseFontSizes { get; set; }
        public int Font0Width { get; set; }
        public int Font1Width { get; set; }
        public int Font2Width { get; set; }
        public bool IsCancellationSupported { get; set; }
        public bool ZeroCashOnClose { get; set; }
        public bool IsBillTaskSupported { get; set; }
    }

    public class RequiredParameter
    {
        public RequiredParameter(string name, string code, string label, string type)
        {
            Name = name; Code = code; Label = label; Type = type;
        }
        public string Name { get; }
        public string Code { get; }
        public string Label { get; }
        public string Type { get; }
    }

    public class SupportedCommand
    {
        public SupportedCommand(string name, string label)
        {
            Name = name; Label = label;
        }
        public string Name { get; }
        public string Label { get; }
        public List<RequiredParameter> Parameters { get; set; } = new List<RequiredParameter>();
    }

    public class QueryInfoResult
    {
        public List<SupportedCommand> SupportedCommands { get; set; }
    }

    public class CheckFfd12MarkingResult { }
}

namespace Resto.Front.Api.Devices
{
    public interface IDevice
    {
        Guid DeviceId { get; }
        string DeviceName { get; }
        void Setup(DeviceSettings settings);
        void Start();
        void Stop();
        void RemoveDevice();
        DeviceInfo GetDeviceInfo();
    }

    public interface ICashRegister : IDevice
    {
        void CustomerDisplayIdle(TimeSpan timeToIdle);
        void CustomerDisplayText(CustomerDisplayTextTask task);
        DirectIoResult DirectIo(CommandExecute execute);
        CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager);
        CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager);
        void DoCorrection(CorrectionTask task, IViewManager viewManager);
        void DoOpenSession(IUser cashier, IViewManager viewManager);
        void DoOpenSession(string cashierName, string cashierTaxpayerId, IViewManager viewManager);
        CashRegisterResult DoPayIn(decimal sum, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayOut(decimal sum, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoXReport(IUser cashier, IViewManager viewManager);
        CashRegisterResult DoXReport(string cashier, string cashierTaxpayerId, IViewManager viewManager);
        CashRegisterResult DoZReport(ICafeSession cafeSession, IUser cashier, bool printEklzReport, IViewManager viewManager);
        CashRegisterResult DoZReport(string cashierName, string cashierTaxpayerId, bool printEklzReport, IViewManager viewManager);
        CashRegisterResult GetCashRegisterData();
        CashRegisterDriverParameters GetCashRegisterDriverParameters();
        CashRegisterStatus GetCashRegisterStatus(IReadOnlyCollection<CashRegisterStatusField> statusFields);
        QueryInfoResult GetQueryInfo();
        bool IsDrawerOpened();
        void OpenDrawer(IUser cashier, IViewManager viewManager);
        void OpenDrawer(string cashierName, string cashierTaxpayerId, IViewManager viewManager);
        void PrintText(string text);
        CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task);
    }

    public interface ICashRegisterFactory
    {
        string CodeName { get; }
        DeviceSettings DefaultDeviceSettings { get; }
        ICashRegister Create(Guid deviceId, CashRegisterSettings settings);
    }
}
