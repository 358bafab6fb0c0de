/*
 * Decides which article code a cheque sale line gets on the fiscal device, using the Products
 * table of the fiscal database as the register of codes already programmed. SetSqlContext must be
 * called first, because each of the other methods opens a Database_Fiscal on
 * sqlConnector.dbFullPath. A matching stored product reuses its Id as the sale's Code. Otherwise
 * the sale receives the current row count plus one, and the caller is told that programming is
 * needed.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Device.Tasks;

namespace FiscalPlugin
{
    public class ProgrammingArticleHandler {
        SqlConnector sqlConnector;

        public void SetSqlContext(SqlConnector sql) {
            sqlConnector = sql;
        }

        public bool NeedProgramingAtricul(ChequeSale sale, AbstractFiscal fiscal)
        {
            bool allowChangePrice = false;
            // The interface is looked up by name. Only fiscals implementing
            // IFixedAlreadyProgrammedPrice can let a differing stored price count as a mismatch;
            // for all others the price is ignored.
            if (fiscal.GetType().GetInterface("IFixedAlreadyProgrammedPrice") != null)
            {
                allowChangePrice = (fiscal as Fiscals.IFixedAlreadyProgrammedPrice).allowChangeProgrammedArticlePrice;
            }
            using (var ctx = new Database_Fiscal(sqlConnector.dbFullPath))
            {
                var res = true;
                var count_articles = ctx.Products.Count();
                var itens = ctx.Products.Where(i => i.Name == sale.Name);
                if (itens != null && itens.Count() > 0)
                {
                    foreach (var item in itens)
                    {
                        // True only when price changes are allowed and the stored price is known
                        // and differs from the sale's, for example stored 25.00 against a sale at
                        // 27.50. A null stored Price never counts as a change.
                        var need_isnt_update_by_price = allowChangePrice == false
                                                ? false
                                                : item.Price.HasValue && item.Price.Value != sale.Price.Value;

                        var prev_el_barcode = String.Equals(item.BarCode, sale.CommodityCode);
                        // A fractional amount marks a weighed item: 0.350 leaves remainder 0.350,
                        // so Weight must be true; 2 leaves 0, so Weight must be false.
                        var prev_el_weight = ((sale.Amount.Value % 1) != 0) == item.Weight;
                        // A same-named product reuses its code only when tax, barcode and weight
                        // flag all match, and the price too where that is enforced.
                        if (item.TaxId == Convert.ToInt32(sale.TaxId) && prev_el_barcode && prev_el_weight && !need_isnt_update_by_price)
                        {
                            sale.Code = item.Id.ToString();
                            return false;
                        }
                        else
                        {
                            if (need_isnt_update_by_price)
                            {
                                sale.Code = (count_articles + 1).ToString();
                                res = true;
                            }
                            else
                            {
                                sale.Code = (count_articles + 1).ToString();
                                res = true;
                            }
                        }
                        // When no row matches, the sale keeps the code set on the last examined
                        // row, which is the row count plus one.
                        count_articles = ctx.Products.Count();
                    }

                    return res;
                }
                else
                {
                    count_articles = ctx.Products.Count();
                    sale.Code = (count_articles + 1).ToString();
                    return true;
                }
            }
        }

        public void JustPrepareArticle(ChequeSale sale)
        {
            using (var ctx = new Database_Fiscal(sqlConnector.dbFullPath))
            {
                var count_articles = ctx.Products.Count();
                // Assigns the next code without looking for an existing product, so with 12 rows
                // stored the sale gets code 13.
                sale.Code = (count_articles + 1).ToString();
            }
        }

        public void ClearProgramArticles()
        {
            using (var ctx = new Database_Fiscal(sqlConnector.dbFullPath))
            {
                // Removes all programmed products, so the next code handed out starts again at 1.
                ctx.Database.ExecuteSqlCommand("DELETE FROM Products");
                ctx.SaveChanges();
            }
        }

        /// <summary>
        /// Returns false as soon as any same-named product has the sale's price. Returns true when
        /// none of them match or when no product has that name.
        /// </summary>
        public bool NeedChangeAtricul(ChequeSale sale)
        {
            using (var ctx = new Database_Fiscal(sqlConnector.dbFullPath))
            {
                var query = ctx.Products.Where(i => i.Name == sale.Name);
                if (query != null && query.Count() > 0)
                {
                    foreach (var item in query)
                    {
                        if (item.Price == sale.Price.Value)
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            return true;
        }
    }
}
