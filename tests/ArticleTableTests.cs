/*
 * Tests the table of articles programmed into a fiscal register. Each test runs against a fresh
 * database in its own temporary folder, which the constructor puts in place of the plug-in's data
 * folders and Dispose removes again. Program mirrors the receipt path: it asks
 * ProgrammingArticleHandler whether a dish needs a new article and, if it does, stores a Product
 * with the next number. The tests check that numbering, that clearing the table restarts it, and
 * that an older stamp database gains its missing columns when it is opened.
 */
using System;
using System.IO;
using System.Linq;
using FiscalPlugin.Fiscals.Mini;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Xunit;

namespace FiscalPlugin.Tests
{
    public class ArticleTableTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "articles-" + Guid.NewGuid().ToString("N"));
        readonly SqlConnector sql = new SqlConnector();
        readonly ProgrammingArticleHandler articles = new ProgrammingArticleHandler();
        readonly AbstractFiscal fiscal = new Mini(new FiscalCashRegisterSettings(new CashRegisterSettings()));

        /// <summary>
        /// Field initializers run before the constructor body, so this keeps the real folders
        /// before the constructor points both at the temporary one. Dispose puts them back so that
        /// later tests see the original paths.
        /// </summary>
        readonly string[] pluginFolders = { FiscalPlugin.newPathToPluginData, FiscalPlugin.oldPathToPluginData };

        public ArticleTableTests()
        {
            FiscalPlugin.newPathToPluginData = folder;
            FiscalPlugin.oldPathToPluginData = folder;
            sql.Initilize("ARTICLES1");
            articles.SetSqlContext(sql);
        }

        public void Dispose()
        {
            // The delete is recursive because files are written into the folder during the test.
            Directory.Delete(folder, true);
            FiscalPlugin.newPathToPluginData = pluginFolders[0];
            FiscalPlugin.oldPathToPluginData = pluginFolders[1];
        }

        static ChequeSale Dish(string tax, string barcode = null) =>
            new ChequeSale { ProductId = Guid.NewGuid(), Name = "Борщ", TaxId = tax, CommodityCode = barcode, Amount = 1, Price = 85 };

        /// <summary>What DoCheque does with a dish: ask, and keep a newly programmed article.</summary>
        bool Program(ChequeSale sale)
        {
            var need = articles.NeedProgramingAtricul(sale, fiscal);
            if (need)
                sql.DatabaseFiscalAccess(ctx =>
                {
                    // Ids run on from the row count, so an empty table gives 1. After
                    // ClearProgramArticles the numbering therefore starts again at 1, as the
                    // second test expects.
                    var product = new Product(sale) { Id = ctx.Products.Count() + 1 };
                    ctx.Products.Add(product);
                    ctx.SaveChanges();
                });
            return need;
        }

        [Fact]
        public void NewDishesGetNextCodesAndKnownOnesAreFound()
        {
            var first = Dish("1");
            Assert.True(Program(first));
            Assert.Equal("1", first.Code);

            var again = Dish("1");
            Assert.False(Program(again));
            Assert.Equal("1", again.Code);

            var otherTax = Dish("2");
            Assert.True(Program(otherTax));
            Assert.Equal("2", otherTax.Code);

            // This dish has the same name and tax as the first one but adds a barcode, and it is
            // expected to count as a new article with code 3.
            var otherBarcode = Dish("1", "4820000000017");
            Assert.True(Program(otherBarcode));
            Assert.Equal("3", otherBarcode.Code);

            var sameAsOtherTax = Dish("2");
            Assert.False(Program(sameAsOtherTax));
            Assert.Equal("2", sameAsOtherTax.Code);
        }

        [Fact]
        public void ZReportClearEmptiesTheTable()
        {
            Program(Dish("1"));
            Program(Dish("2"));

            articles.ClearProgramArticles();

            Assert.Equal(0, sql.DatabaseFiscalAccess(ctx => ctx.Products.Count()));
            var afterClear = Dish("2");
            Assert.True(Program(afterClear));
            Assert.Equal("1", afterClear.Code);
        }

        [Fact]
        public void StampDatabaseWithOnlyTheAmountColumnAddedGetsTheOthersToo()
        {
            var path = Path.Combine(folder, "ExciseStumps.old.db");
            using (var ctx = new Database_ExciseStumps(path))
                ctx.Database.ExecuteSqlCommand("CREATE TABLE ItemBarcodeStamps (ItemId TEXT, Barcode TEXT, ExciseStump TEXT, ItemName TEXT, OrderId TEXT, Amount REAL, PRIMARY KEY(ItemId))");

            SqlConnector.InitilizeStampBd(path);

            using (var ctx = new Database_ExciseStumps(path))
                Assert.Empty(ctx.CurrentItemsAndStamps.Where(i => i.GuestId != null || i.IndexInOrder != null).ToList());
        }
    }
}
