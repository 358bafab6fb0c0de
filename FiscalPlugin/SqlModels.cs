/*
 * Entity Framework model for the two SQLite databases. Database_Fiscal maps programmed products,
 * printed cheques and the stored license key data. Database_ExciseStumps maps current and archived
 * excise stamp records. Both contexts build a SQLite connection from a file path and own it, so
 * disposing the context also disposes the connection. Property names follow the columns created in
 * SqlConnector.
 */
using Resto.Front.Api.Data.Device.Tasks;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.SQLite;

namespace FiscalPlugin
{
    public class Product
    {
        public Product(){}
        /// <summary>
        /// Конструктор для поставки с iiko
        /// </summary>
        public Product(ChequeSale sale)
        {
            iikoId = sale.ProductId.ToString();
            Name = sale.Name;
            TaxId = Convert.ToInt32(sale.TaxId);
            BarCode = sale.CommodityCode;
            // Applies the same weighed-item rule as ProgrammingArticleHandler: an amount such as
            // 1.25 sets Weight true, and 3 sets it false. Amount and Price must have values, or
            // .Value throws.
            Weight = (sale.Amount.Value % 1) != 0 ? true : false;
            Price = sale.Price.Value;
        }
        [Key]
        public int Id { get; set; }
        public string iikoId { get; set; }
        public string Name { get; set; }
        public int TaxId { get; set; }
        public string BarCode { get; set; }
        public bool Weight { get; set; }
        /// <summary>
        /// Nullable because rows stored before the Price column was added hold NULL.
        /// </summary>
        public decimal? Price { get; set; }
    }
    /// <summary>
    /// The attribute pins this entity to the Cheques table created in SqlConnector.
    /// </summary>
    [Table("Cheques")]
    public class Cheque
    {
        public Cheque()
        {
        }
        public Cheque(ChequeTask chequeTask)
        {
            Sum = chequeTask.ResultSum;
            Cheque_number = chequeTask.OrderNumber;
            CreatedDate = DateTime.Now;
            IsReturn = chequeTask.IsRefund;
            OperationId = chequeTask.Id.ToString();
            OrderId= chequeTask.OrderId.ToString();
            PrepaymentsId = AbstractFiscal.GetPrepaymentFromCheque(chequeTask);
        }
        /// <summary>
        /// Keyed by the cheque task Id, so each fiscal operation has at most one row.
        /// </summary>
        [Key]
        public string OperationId { get; set; }
        public string OrderId { get; set; }
        public int Cheque_number { get; set; }
        public decimal Sum { get; set; } //Итоговая сумма
        public string PrepaymentsId { get; set; }
        public DateTime CreatedDate { get; set; } //Это дата создания чека

        public bool IsReturn { get; set; }
    }

    /// <summary>
    /// Keeps the base64 key blob and the signature from the last license server exchange, which
    /// Restrict uses to verify the license file without contacting the server.
    /// </summary>
    public class Lic_Data {
        [Key]
        public string Id { get; set; }
        public string Cert { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ExchangeDate { get; set; }
        public string Signature { get; set; }
    }

    public class Database_Fiscal : DbContext
    {
        public Database_Fiscal(string db_full_path) : base(new SQLiteConnection("data source=" + db_full_path), true) { }
        public DbSet<Product> Products { get; set; }
        public DbSet<Cheque> Cheques { get; set; }
        public DbSet<Lic_Data> LicData { get; set; }
    }

    public class ItemBarcodeStamp {
        [Key]
        public string ItemId { get; set; }
        public string Barcode { get; set; }
        public string ExciseStump { get; set; }
        public string ItemName { get; set; }
        public string OrderId { get; set; }
        public decimal? Amount { get; set; }
        public string GuestId { get; set; }
        public int? IndexInOrder { get; set; }
    }

    public class ArchiveItemBarcodeStamp
    {
        [Key]
        public string ItemId { get; set; }
        public string Barcode { get; set; }
        public string ExciseStump { get; set; }
        public string CreateDate { get; set; }
    }

    public class Database_ExciseStumps : DbContext
    {
        public Database_ExciseStumps(string db_full_path) : base(new SQLiteConnection("data source=" + db_full_path), true) { }
        /// <summary>
        /// Текущие позиции с акцизными марками
        /// </summary>
        public DbSet<ItemBarcodeStamp> CurrentItemsAndStamps { get; set; }

        /// <summary>
        /// Архив позиций с акцизными марками
        /// </summary>
        public DbSet<ArchiveItemBarcodeStamp> ArchiveItemsAndStamps { get; set; }
    }
}
