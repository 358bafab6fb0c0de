/*
 * Declares a parameterless CloseCheque action with no return value.
 */
using Resto.Front.Api.Data.Device.Tasks;

namespace FiscalPlugin.HandlersProperties
{
    public interface INeedClosureCheque
    {
        void CloseCheque();
    }
}
