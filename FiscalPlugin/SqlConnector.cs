/*
 * Prepares and opens the plugin's SQLite databases. Initilize builds the per-fiscal database path
 * and moves an existing database from the old plugin data folder to the new one after keeping a
 * backup copy. It then creates the Products, Cheques and Lic_Data tables if they are absent.
 * InitilizeStampBd does the same for the excise stamp database. The access helpers open a fresh
 * Entity Framework context for each call and dispose it afterwards, so Initilize must run before
 * them to set dbFullPath.
 */
using System;
using System.Data.SQLite;
using Resto.Front.Api;
using System.IO;
using System.Linq;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlClient;
using Resto.Front.Api.Data.Device.Tasks;
using System.Data.Entity;

namespace FiscalPlugin
{
    public class SqlConnector
    {
        public string dbFullPath;
        public string oldDbFullPath;

        /// <summary>
        /// Names the backup copy left in the old folder; for example, fiscal name FP1 gives
        /// FP1_backup_on_move.db.
        /// </summary>
        public static string backupSufix = "_backup_on_move.db";
        public string backupDbFullPath;

        public SqlConnector()
        {
        }

        public void Initilize(string fiscalName)
        {
            // All three paths derive from the fiscal name: FP1 gives FP1.db in the new folder,
            // plus FP1.db and FP1_backup_on_move.db in the old one.
            dbFullPath = Path.Combine(FiscalPlugin.newPathToPluginData, $"{fiscalName}.db");
            oldDbFullPath = Path.Combine(FiscalPlugin.oldPathToPluginData, $"{fiscalName}.db");
            backupDbFullPath = Path.Combine(FiscalPlugin.oldPathToPluginData, $"{fiscalName}{backupSufix}");

            if (!Directory.Exists(FiscalPlugin.newPathToPluginData)) //Если папка не сущ-т, создать
            {
                Directory.CreateDirectory(FiscalPlugin.newPathToPluginData);
            }
            if (File.Exists(oldDbFullPath))//Если есть старый файл БД, сделать резервную копию и перенести в новую папку
            {
                Logger.GetLogger().Info("Backup file " + oldDbFullPath);
                // The copy overwrites any earlier backup. File.Move throws IOException when
                // dbFullPath already exists, and that exception propagates to the caller.
                File.Copy(oldDbFullPath, backupDbFullPath, true);
                File.Move(oldDbFullPath, dbFullPath);
            }
            using(var conn = new SQLiteConnection("Data Source=" + dbFullPath + "; Version=3;")) //конект с БД (создастся, если нет)
            {
                // CREATE TABLE IF NOT EXISTS makes these statements repeatable, so running
                // Initilize on every start leaves existing tables and rows in place.
                var sql_command_taxes_article = @"CREATE TABLE IF NOT EXISTS ""Products"" (""Id"" INTEGER, ""iikoId"" TEXT, ""Name"" TEXT, ""Weight"" INTEGER, ""BarCode"" TEXT, ""TaxId"" INTEGER, ""Price"" INTEGER, PRIMARY KEY(""Id""));";
                var sql_command_cheques = @"CREATE TABLE IF NOT EXISTS ""Cheques"" (""OperationId"" TEXT, ""OrderId"" TEXT, ""Cheque_number"" INTEGER, ""Sum"" INTEGER, ""PrepaymentsId"" TEXT, ""CreatedDate"" DATETIME, ""IsReturn"" BOOLEAN, PRIMARY KEY(""OperationId""));";
                var sql_command_lic_data = @"CREATE TABLE IF NOT EXISTS ""Lic_Data"" (""Id"" TEXT, ""Cert"" TEXT, ""Signature"" TEXT, ""CreatedDate"" DATETIME, ""ExchangeDate"" DATETIME, PRIMARY KEY(""Id""));";
                conn.Open(); //Открыть
                SQLiteCommand cmd2 = new SQLiteCommand(sql_command_taxes_article, conn); //Команда на основе запроса
                cmd2.ExecuteNonQuery(); // Выполнить запрос
                SQLiteCommand cmd3 = new SQLiteCommand(sql_command_cheques, conn);
                cmd3.ExecuteNonQuery();
                SQLiteCommand cmdLicData = new SQLiteCommand(sql_command_lic_data, conn);
                cmdLicData.ExecuteNonQuery();

                //Дополнительно
                //Старые товары будут иметь цену null

                try
                {
                    // Brings Products tables made by older schemas up to date. On a table that
                    // already has Price, SQLite raises a duplicate column error, and the empty
                    // catch treats that as already migrated.
                    var addAdditionalPriceColumn = new SQLiteCommand(@"ALTER TABLE Products ADD COLUMN Price REAL", conn);
                    addAdditionalPriceColumn.ExecuteNonQuery();

                    Logger.GetLogger().Info("Колонку Price додано");
                }
                catch
                {
                }

                conn.Close();
            }
        }

        /// <summary>
        /// Follows the same move-then-create pattern as Initilize for the excise stamp database.
        /// The move uses FiscalPlugin's stored old and new stamp paths, while the tables are
        /// created at pathToDbStumps.
        /// </summary>
        public static void InitilizeStampBd(string pathToDbStumps)
        {

            if (!Directory.Exists(FiscalPlugin.newPathToPluginData)) //Если папка не сущ-т, создать
            {
                Directory.CreateDirectory(FiscalPlugin.newPathToPluginData);
            }
            if (File.Exists(Path.Combine(FiscalPlugin.oldPathToPluginData, "ExciseStumps.db")))//Если есть старый файл БД, сделать резервную копию и перенести в новую папку
            {
                Logger.GetLogger().Info("Backup file " + FiscalPlugin.fullPathToDbStumps);
                File.Copy(Path.Combine(FiscalPlugin.oldPathToPluginData, "ExciseStumps.db"), Path.Combine(FiscalPlugin.oldPathToPluginData, "ExciseStumps" + backupSufix), true);
                File.Move(FiscalPlugin.oldFullPathToDbStumps, FiscalPlugin.fullPathToDbStumps);
            }

            using (var conn = new SQLiteConnection("Data Source=" + pathToDbStumps + "; Version=3;")) //конект с БД (создастся, если нет)
            {
                var sql_command_taxes_article = @"CREATE TABLE IF NOT EXISTS ""ItemBarcodeStamps"" (""ItemId"" TEXT, ""Barcode"" TEXT, ""ExciseStump"" TEXT, ""ItemName"" TEXT, ""OrderId"" TEXT, ""Amount"" REAL, ""GuestId"" TEXT, ""IndexInOrder"" INTEGER, PRIMARY KEY(""ItemId""));";
                var sql_command_cheques = @"CREATE TABLE IF NOT EXISTS ""ArchiveItemBarcodeStamps"" (""ItemId"" TEXT, ""Barcode"" TEXT, ""ExciseStump"" TEXT, ""CreateDate"" DATETIME, PRIMARY KEY(""ItemId""));";
                SQLiteCommand cmd2 = new SQLiteCommand(sql_command_taxes_article, conn); //Команда на основе запроса
                conn.Open(); //Открыть
                cmd2.ExecuteNonQuery(); // Выполнить запрос
                SQLiteCommand cmd3 = new SQLiteCommand(sql_command_cheques, conn);
                cmd3.ExecuteNonQuery();

                //Дополнительно
                try
                {
                    // Each column is added in its own try, so one that already exists does not
                    // stop the others; on a current schema all three fail silently.
                    var addAdditionalColumn = new SQLiteCommand(@"ALTER TABLE ItemBarcodeStamps ADD COLUMN Amount REAL", conn);
                    addAdditionalColumn.ExecuteNonQuery();
                }
                catch
                {
                }
                try
                {
                    var addGuestIdColumn = new SQLiteCommand(@"ALTER TABLE ItemBarcodeStamps ADD COLUMN GuestId TEXT", conn);
                    addGuestIdColumn.ExecuteNonQuery();
                }
                catch
                {
                }
                try
                {
                    var addIndexInOrder = new SQLiteCommand(@"ALTER TABLE ItemBarcodeStamps ADD COLUMN IndexInOrder INTEGER", conn);
                    addIndexInOrder.ExecuteNonQuery();
                    Logger.GetLogger().Info("Додано колонки Amount i GuestId у ItemBarcodeStamps");
                }
                catch
                {
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Проверяет, есть ли товар в таблице Products в БД
        /// </summary>
        public bool ProductExist(Product item)
        {
            using (var ctx = new Database_Fiscal(dbFullPath))
            {
                return ctx.Products.Contains(item);
            }
        }

        /// <summary>
        /// Picks the database by context type: Database_ExciseStumps opens the stamp database, and
        /// any other context opens dbFullPath. T needs a constructor taking the path string, or
        /// Activator throws.
        /// </summary>
        public void DatabaseAccess<T>(Action<T> action) where T: DbContext
        {
            string bdPath = typeof(T) == typeof(Database_ExciseStumps) ? FiscalPlugin.fullPathToDbStumps : dbFullPath;
            T ctx = (T)Activator.CreateInstance(typeof(T), bdPath);
            try
            {
                action.Invoke(ctx);
            }
            finally
            {
                ctx?.Dispose();
            }
        }

        public void DatabaseExciseStumpsAccess(Action<Database_ExciseStumps> action)
        {
            using (var ctx = new Database_ExciseStumps(FiscalPlugin.fullPathToDbStumps))
            {
                action(ctx);
            }
        }

        public void DatabaseFiscalAccess(Action<Database_Fiscal> action)
        {
            using (var ctx = new Database_Fiscal(dbFullPath))
            {
                action(ctx);
            }
        }

        /// <summary>
        /// The value is produced while the context is still open, so any query must be materialized
        /// inside action; a deferred IQueryable returned from it would run against a disposed
        /// context.
        /// </summary>
        public T DatabaseFiscalAccess<T>(Func<Database_Fiscal,T> action)
        {
            using (var ctx = new Database_Fiscal(dbFullPath))
            {
                return action(ctx);
            }
        }
    }
}
