/*
 * Declares two SubTotal overloads that return float: one reads a ChequePayment with an explicit
 * cash flag, and the other takes a decimal amount whose isCash defaults to true, so SubTotal(10m)
 * counts as cash.
 */
using Resto.Front.Api.Data.Device.Tasks;

namespace FiscalPlugin.HandlersProperties
{
    public interface ISubTotalable
    {
        float SubTotal(ChequePayment payment, bool isCash);
        float SubTotal(decimal payment, bool isCash = true);
    }
}
