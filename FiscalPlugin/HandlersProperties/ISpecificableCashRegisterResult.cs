/*
 * Declares one method that turns a ChequeTask into a CashRegisterResult, so an implementer can
 * supply its own result for a cheque.
 */
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;

namespace FiscalPlugin.HandlersProperties
{
    internal interface ISpecificableCashRegisterResult
    {
        CashRegisterResult GetCashRegisterResult(ChequeTask chequeTask);
    }
}
