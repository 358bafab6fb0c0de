/*
 * Separates a cheque line's display name from a leading ten-digit UKTZED code. The code is taken
 * from the first of three sources that begins with one: the sale's TaricCode, then the sale's
 * Name, then the catalogue product's DescriptionForeign.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Tasks;

namespace FiscalPlugin
{
    public static class ChequeSaleExtension
    {
        public static string GetNameWithoutCodeUKTZED(this ChequeSale sale, out string codeUKTZED)
        {
            // The product is null for an unknown id and is consulted only as the last source.
            var product = PluginContext.Operations.TryGetProductById(sale.ProductId);
            var name = sale.Name;
            var isNameWithCode = false;
            string productCode = null;

            // Сначала ищем в поле Код УКТЗЕД (для Resto не совсем логично, но ладно)
            if (!string.IsNullOrWhiteSpace(sale.TaricCode) && sale.TaricCode.IsCodeInName())
            {
                isNameWithCode = true;
                productCode = sale.TaricCode.FindCodeInString();
            }
            else if (sale.Name.IsCodeInName())
            {
                isNameWithCode = true;
                productCode = sale.Name.FindCodeInString();
            }
            else if(product != null && product.DescriptionForeign.IsCodeInName())
            {
                isNameWithCode = true;
                productCode = product.DescriptionForeign.FindCodeInString();
            }
            else
            {
                name = sale.Name;
            }
            
            // Only the sale's own Name is stripped: Name "1234567890 # Coffee" gives the code
            // "1234567890" and the name "Coffee". A code found elsewhere leaves Name unchanged,
            // and when no code is found the out value is null.
            if (isNameWithCode)
                name = sale.Name.IsCodeInName() ? sale.Name.DeleteCodeFromName() : sale.Name;

            codeUKTZED = productCode;
            
            return name;
        }


    }

}
