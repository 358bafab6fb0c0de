/*
 * Base class for fiscal cash register drivers: each device model supplies its name, type,
 * serial-number reading and shift opening, and assigns a command creator that builds packets and a
 * command handler that sends them over the port. StartFiscal must run first, with commandHandler
 * already assigned: it opens the port, reads the serial number and derives the per-device database
 * path that every later database call uses. DoCheque drives a whole receipt: duplicate check
 * against that database, excise-mark extraction, device-state checks, opening, per-item article
 * programming and sale, discounts, payments, closing, and finally recording the cheque. Optional
 * steps are chosen by testing whether this object, the handler or the creator implements marker
 * interfaces, and the public delegates let extra packets be hooked in at fixed points. The report
 * and pay in/out methods each send one command and then read the result back from the handler.
 */
namespace FiscalPlugin
{
    using global::FiscalPlugin.Fiscals;
    using global::FiscalPlugin.HandlersProperties;
    using global::FiscalPlugin.PacketInfo;

    using Resto.Front.Api;
    using Resto.Front.Api.Data.Device;
    using Resto.Front.Api.Data.Device.Results;
    using Resto.Front.Api.Data.Device.Tasks;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.UI;
    using StringExtensions;
    using StringExtensions.PaymentTransaction;
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Абстрактний клас реалізації РРО.
    /// <remarks>Надає методи однакової реалізації для різних моделей фіскалів.</remarks>
    /// <remarks>Вимагає для каждої моделі реалізації рядку імені моделі.</remarks>
    /// </summary>
    public abstract class AbstractFiscal : IDisposable
    {
        /// <summary>
        /// Серійний номер РРО.
        /// </summary>
        public string serialNumber;

        /// <summary>
        /// Повний шлях на файлу конфігурації.
        /// </summary>
        public string pathToFiscalDb;

        /// <summary>
        /// Лог в якій записуються слідкуючи повідомлення.
        /// </summary>
        private Logger log;

        /// <summary>
        /// Враппер обгортка за з'єднанням.
        /// </summary>
        public SqlConnector sqlConnector = new SqlConnector();

        /// <summary>
        /// Decides whether an item's article must be programmed on the device before it is sold;
        /// its record is cleared after each Z-report.
        /// </summary>
        public ProgrammingArticleHandler programArticleHandler = new ProgrammingArticleHandler();

        /// <summary>
        /// Потрібна затримка при зтиранні Z-зіту
        /// </summary>
        protected bool needSleepOnZreport = false;

        /// <summary>
        /// Конструктор без значень
        /// </summary>
        protected AbstractFiscal()
        {
        }

        /// <summary>
        /// Конструктор класа <see cref="AbstractFiscal" />
        /// </summary>
        /// <param name="settings">Налаштування плагіну</param>
        protected AbstractFiscal( FiscalCashRegisterSettings settings )
        {
            // The log field is assigned only here; the parameterless constructor leaves it and
            // FRsettings unset.
            log = Logger.GetLogger();
            this.FRsettings = settings;
            // The article handler shares this sqlConnector, which StartFiscal later initializes
            // with the device serial number.
            programArticleHandler.SetSqlContext( sqlConnector );
        }

        /// <summary>Операції, що выконуються на фіскалі перед відкриттям чеку</summary>
        /// <remarks>Якщо <see langword="null" />, то ніяких доповнювальних операцій немає</remarks>
        public AdditionalOperation AfterOpenChequeOperations;

        /// <summary>Операції, що выконуються на фіскалі перед відкриттям чеку</summary>
        /// <remarks>Якщо <see langword="null" />, то ніяких доповнювальних операцій немає</remarks>
        public AdditionalSaleOperation BeforeSaleItemOperations;

        /// <summary>Операції, що выконуються на фіскалі перед відкриттям чеку</summary>
        /// <remarks>Якщо <see langword="null" />, то ніяких доповнювальних операцій немає</remarks>
        public AdditionalOperation BeforeOpenChequeOperations;

        /// <summary>Операції, що выконуються на фіскалі перед закриттям чеку</summary>
        /// <remarks>Якщо <see langword="null" />, то ніяких доповнювальних операцій немає</remarks>
        public AdditionalOperation BeforeCloseCheque;

        /// <summary>Доступна інформація про фіскал</summary>
        public abstract string name { get; }

        /// <summary>Тип фіскалу</summary>
        public abstract FiscalType fiscalType { get; }

        /// <summary>Обробник команд</summary>
        public CommandHandler commandHandler { get; set; }

        /// <summary>Створювач команд</summary>
        public CommandCreatorBase commandCreator { get; set; }

        /// <summary>Налаштування плагіну</summary>
        protected FiscalCashRegisterSettings FRsettings { get; set; }

        /// <summary>Порт на якому знаходиться РРО</summary>
        public ConnectionPort connPort { get; set; }

        /// <summary>Делегат для додаткових операцій</summary>
        /// <param name="cheque">Завдання на виконання чеку</param>
        ///<remarks>Дає можливість встановлення делегатів, що виконуються позачергово</remarks>
        public delegate ISimplePacket AdditionalOperation( ChequeTask cheque );

        /// <summary>Делегат для додаткових операцій</summary>
        /// <param name="sale">Страви для чеку</param>
        /// <remarks>Дає можливість встановлення делегатів, що виконуються позачергово</remarks>
        public delegate ISimplePacket AdditionalSaleOperation( ChequeSale sale );

        /// <summary>
        /// Відкриття касової зміни.
        /// </summary>
        /// <param name="cashierName">Працівник, що проводить операцію.</param>
        /// <param name="viewManager">Менеджер для відображення спливаючих вікон і повідомлень.</param>
        /// <returns>Повертає дані про результат роботи на касовому апараті.</returns>
        public abstract CashRegisterResult DoOpenShift( string cashierName, IViewManager viewManager );

        /// <inheritdoc />
        public override string ToString()
        {
            // The model name supplied by the subclass doubles as the display text.
            return name;
        }

        /// <summary>
        /// Метод для запуску ра
        /// </summary>
        /// <param name="config">Налаштування ра</param>
        public virtual void StartFiscal( FiscalConfig config )
        {
            // For COM connections the message shows port name and baud rate, otherwise the IP
            // address and ethernet port.
            Logger.GetLogger().Info( string.Format( "Start {0} fiscal {1}, {2}", GetType().Name, config.connectionType == ConnectionType.COM ? config.portName : config.ipAddress, config.connectionType == ConnectionType.COM ? config.baudRate : config.ethernetPort ) );
            // A new port is built on every call, and the handler is bound to it before Reconnect
            // so that later requests go through this port.
            connPort = new ConnectionPort( config );
            commandHandler.SetPort( connPort );
            connPort.Reconnect();

            // The serial number is read through the model-specific implementation only after the
            // port is connected; an empty result aborts startup with a DeviceException.
            serialNumber = GetSerialNumber();
            if( string.IsNullOrEmpty( serialNumber ) )
            {
                Logger.GetLogger().Info( "Serial number empty" );
                throw new DeviceException( "Не вдалось прочитати серійний номер фіскалу" );
            }
            else
            {
                Logger.GetLogger().Info( "Serial number: " + serialNumber );
                // The database file is named after the serial number, so each device keeps its own
                // cheque and product records; every Database_Fiscal context in this class opens
                // this path.
                pathToFiscalDb = System.IO.Path.Combine(
                    FiscalPlugin.newPathToPluginData,
                    serialNumber + ".db" );
                // Initialized with the same serial number, so the connector shared with the
                // article handler points at this device's data.
                sqlConnector.Initilize( serialNumber );
            }
        }

        /// <summary>
        /// Рестартуємо підключення до касового апарату.
        /// </summary>
        public void Reconnect()
        {
            // Reuses the port created by StartFiscal, so StartFiscal must have run before this;
            // the handler is rebound between close and open.
            connPort.Close();
            commandHandler.SetPort( connPort );
            connPort.Open();
        }

        /// <summary>
        /// Закриваємо з'єднання з РРО.
        /// </summary>
        public virtual void Disconnect()
        {
            // Only closes the port; Dispose also disposes it.
            connPort.Close();
        }

        /// <summary>
        /// Роздруковуємо чек продажу.
        /// </summary>
        /// <param name="chequeTask">Чек продажу.</param>
        /// <param name="viewManager">Менеджер для відображення вспливаючих вікон і повідомлень.</param>
        /// <returns>Повертає дані про результат роботи на касовому апараті.</returns>
        public virtual CashRegisterResult DoCheque( ChequeTask chequeTask, IViewManager viewManager )
        {
            // The steps below run in a fixed order; any DeviceException thrown after OpenReceipt
            // leaves a receipt open on the device, and that state is caught by the chequeIsOpen
            // check on the next call.
            log.Info( $"Do cheque {chequeTask.OrderNumber}, {chequeTask.OrderId}, {serialNumber}" );

            // Runs before anything is sent, so declining the prepayment warning aborts without
            // touching the device.
            ShowPrepaymentAttentionDialog( chequeTask, viewManager );

            // A cheque already recorded in the local database is not printed again; the cashier is
            // told, and totals are estimated from the device's current result instead.
            if( ChequeIsExist( chequeTask ) != null )
            {
                log.Info( "This cheque was successfully closed earlier" );
                viewManager.ShowClosePopup( "Такий чек уже був успішно оплачений, щоб уникнути дублювання чеку, він не буде закритий повторно", "РРО" );
                return GetFakeFiscalResult( chequeTask );
            }

            // Moves excise marks found in item names or comments into CommodityMark before any
            // sale line is built from those items.
            ProccessExciseStumpsInName( chequeTask );

            // A receipt left open on the device blocks a new one: the cashier either cancels it on
            // the device or the call aborts.
            if( commandHandler.chequeIsOpen )
            {
                if( viewManager.ShowYesNoPopup( "РРО", "На фіскалі відкрито чек, попередньо анулювати його?" ) )
                    commandHandler.SendRequest( commandCreator.TryCancelOpenedCheque() );
                else
                    throw new DeviceException( "На фіскалі відкритий чек, анулюйте його попередньо" );
            }

            // When the device reports the 72-hour lock, a data-send request is issued and the call
            // always throws, so this cheque is never printed on that attempt and must be retried.
            if( commandHandler.fiscalIsLocked72H )
            {
                viewManager.ShowOkPopup( "РРО", "Фіскал заблокований, перевірте інтернет на ньому, спробуйте перезавантажити ФР і нажміть так. Відбудеться спроба передачі даних." );
                commandHandler.SendRequest( commandCreator.TrySendDataAndPersonalize( false ) );
                throw new DeviceException( "Відправлено запит на передачу даних з фіскалу, потрібно зачекати трохи і повторити спробу, якщо це не дасть результату зверніться у СЦ по фіскалу." );
            }

            // Each hook runs only when a delegate is assigned; this one fires before the receipt
            // is opened, AfterOpenChequeOperations fires right after.
            if( BeforeOpenChequeOperations != null && BeforeOpenChequeOperations.Method != null )
                BeforeOpenChequeOperations( chequeTask );

            PluginContext.Log.Info( "OpenReceipt " + serialNumber );
            // The refund flag decides which kind of receipt the device opens.
            commandHandler.SendRequest( commandCreator.OpenReceipt( chequeTask.IsRefund ) );

            if( AfterOpenChequeOperations != null && AfterOpenChequeOperations.Method != null )
                AfterOpenChequeOperations( chequeTask );

            // Payment terminal details are printed as comment lines right after opening, ahead of
            // every item line.
            PrintTransactionAsComment( chequeTask.TextAfterCheque );

            foreach( ChequeSale dish in chequeTask.Sales )
            {
                // Models marked IIgnoreZeroPriceProduct skip items with no price or a zero price
                // entirely: no article, no sale line, no discount.
                if( this is IIgnoreZeroPriceProduct && ( dish.Price == null || dish.Price == 0.0M ) )
                {
                    PluginContext.Log.Info( "Zero Price - continue. Drop " + dish.Name );
                    continue;
                }

                //Якщо страва без податку - йде в "А"
                if( string.IsNullOrEmpty( dish.TaxId ) )
                {
                    ///Якщо не встановлено додаткових правил для застосування податку
                    if( FRsettings.DefaultTax.Value != null && FRsettings.DefaultTax.Value != 0 )
                    {
                        // Asked only when a non-zero default tax is configured; accepting writes
                        // it into the item, declining aborts the whole cheque while the receipt is
                        // already open.
                        if( viewManager.ShowYesNoPopup( "Страва без податку", string.Format( "Призначити страві {0} податок номер {1}?", dish.Name, FRsettings.DefaultTax.Value ) ) )
                        {
                            // The default tax number becomes the item's TaxId as text, for example
                            // 2 becomes "2".
                            dish.TaxId = FRsettings.DefaultTax.Value.ToString();
                            PluginContext.Log.Warn( string.Format( "Set default tax id {0} for dish {1}", FRsettings.DefaultTax.Value, dish.Name ) );
                        }
                        else
                        {
                            PluginContext.Log.Warn( "Abort. Change tax id not accepted for dish " + dish.Name );
                            throw new DeviceException( "Зміна податку для страви не підтверджена" );
                        }
                    }
                }

                // Catches items still without a tax, such as when the default tax is null or 0,
                // and aborts the cheque.
                if( string.IsNullOrEmpty( dish.TaxId ) )
                {
                    {
                        PluginContext.Log.Warn( "No tax id for dish " + dish.Name );
                        throw new DeviceException( "Не задано податок для страви " + dish.Name );
                    }
                }

                Product product = null;

                // Runs on every item that was not skipped, before the article decision and the
                // sale request.
                commandHandler.PrepareSaleName( dish );

                bool needProgramArticle = false;

                // Models implementing ICanSaleWithoutArticleProgramming with
                // NeedArticleProgramming false only prepare the article; all others let the
                // handler decide whether the device needs the article programmed.
                if( this is ICanSaleWithoutArticleProgramming artNeedFiscal && !artNeedFiscal.NeedArticleProgramming )
                    programArticleHandler.JustPrepareArticle( dish );
                else
                    needProgramArticle = programArticleHandler.NeedProgramingAtricul( dish, this );

                // A short-lived context per item, opened on the per-device database.
                using( Database_Fiscal context = new Database_Fiscal( pathToFiscalDb ) )
                {
                    if( needProgramArticle )
                    {
                        log.Info( string.Format( "AddPluSimple {0}, {1}, {2}, {3}, {4}, SN {5}", dish.Name, dish.Code, dish.Amount, dish.CommodityMark, dish.CommodityCode, serialNumber ) );
                        // Programs the article on the device before it is sold.
                        commandHandler.SendRequest( commandCreator.AddPluSimple( dish ) );
                    }

                    // A product row is stored when the article was programmed, and also for every
                    // model implementing ICanSaleWithoutArticleProgramming, even if nothing was
                    // programmed.
                    if( needProgramArticle || this is ICanSaleWithoutArticleProgramming )
                    {
                        // The new row's Id is the current row count plus one; with 12 rows stored
                        // the new product gets Id 13.
                        var localCounter = context.Products.Count();
                        product = new Product( dish );
                        // A fractional amount is logged as weight: 0.5 % 1 gives 0.5 and is
                        // logged, 2 % 1 gives 0 and is not.
                        if( dish.Amount % 1.0M != 0 )
                            PluginContext.Log.Info( "Weight" );
                        product.Id = localCounter + 1;
                        context.Products.Add( product );
                        context.SaveChanges();
                    }

                }

                // Fires once per item, after the article handling and before its sale line.
                if( BeforeSaleItemOperations != null && BeforeSaleItemOperations.Method != null )
                    BeforeSaleItemOperations( dish );

                log.Info( string.Format( "SalePluSimple {0}, код {1}, кі-сть {2}, марка {3}, ШК {4}, SN {5}", dish.Name, dish.Code, dish.Amount, dish.CommodityMark, dish.CommodityCode, serialNumber ) );
                // Looks up a public SalePluSimple(ChequeSale, bool) on the runtime type of the
                // creator; when found, the refund flag is passed as well, otherwise the
                // one-argument overload is used.
                var method = commandCreator.GetType().GetMethod( "SalePluSimple", new Type[] { typeof( ChequeSale ), typeof(bool) } );
                if( method == null )
                    commandHandler.SendRequest( commandCreator.SalePluSimple( dish ) );
                else
                {
                    ISimplePacket packetTo = (ISimplePacket)method.Invoke( commandCreator, new object[] { dish, chequeTask.IsRefund } );
                    commandHandler.SendRequest( packetTo );
                }

                // The stamp is sent as its own request only for handlers implementing
                // INeedRequestSetExciseStamp, and only when the item carries a value that passes
                // IsExciseStamp.
                if( commandHandler is INeedRequestSetExciseStamp && !string.IsNullOrEmpty( dish.CommodityMark ) && dish.CommodityMark.IsExciseStamp() )
                    commandHandler.SendRequest( commandCreator.SetExciseStamp( dish.CommodityMark ) );


                // Unless the handler is marked INoSeparateDiscountRequests, discount and increase
                // are sent as separate requests after the sale line, each only when it is non-null
                // and non-zero.
                if( !( commandHandler is INoSeparateDiscountRequests ) )
                {
                    log.Info( "Process separate discounts requests" );
                    //Якщо передана знижка, робимо операцію зі знижкою, але з реальною назвою страви
                    if( dish.DiscountSum != null && ( dish.DiscountSum != 0.0M ) )
                    {
                        log.Info( string.Format( "DiscountSum {0}, SN {1}", dish.DiscountSum.Value, serialNumber ) );
                        commandHandler.SendRequest( commandCreator.DiscountSimple( dish.DiscountSum.Value ) );
                    }
                    //Якщо передана надбавка, робимо операцію зі знижкою, але з реальною назвою страви
                    if( dish.IncreaseSum != null && dish.IncreaseSum != 0.0M )
                    {
                        log.Info( string.Format( "IncreaseSum {0}, SN {1}", dish.IncreaseSum.Value, serialNumber ) );
                        commandHandler.SendRequest( commandCreator.IncreaseSimple( dish.IncreaseSum.Value ) );
                    }
                }
            }

            // Handlers implementing ISubTotalable get a subtotal with the cash amount after all
            // items and before payment.
            if( commandHandler is ISubTotalable )
            {
                PluginContext.Log.Info( "SubTotal, SN " + serialNumber );
                ( commandHandler as ISubTotalable ).SubTotal( chequeTask.CashPayment, true );
            }

            // Last hook before payment.
            if( BeforeCloseCheque != null && BeforeCloseCheque.Method != null )
                BeforeCloseCheque( chequeTask );

            // Models implementing IGroupPaymentCheque take over all payment handling, so the cash
            // and card requests below are skipped for them.
            if( this is IGroupPaymentCheque groupPayCheque )
                groupPayCheque.PayCheque( chequeTask );
            else
            {
                // Cash is sent as one request built from the first cash payment entry, but only
                // when the cash total is non-zero; true marks it as cash.
                if( chequeTask.CashPayment != 0.0M )
                {
                    PluginContext.Log.Info( "PaySimple cash, SN " + serialNumber );
                    commandHandler.SendRequest( commandCreator.PaySimple( chequeTask.CashPayments[ 0 ], true ) );
                }
                // Each card or other payment is sent separately with false; when the text after
                // the cheque holds an RRN it is copied into that payment's comment.
                if( chequeTask.CardPayments != null && chequeTask.CardPayments.Count > 0 )
                {
                    foreach( ChequePayment card in chequeTask.CardPayments )
                    {
                        PluginContext.Log.Info( "PaySimple card or other, SN " + serialNumber + ", register: " + ( card.PaymentRegisterId ?? "default" ) );
                        if( PaymentDataStringExtension.ContainRRN( chequeTask.TextAfterCheque ) )
                            card.Comment = chequeTask.TextAfterCheque;
                        commandHandler.SendRequest( commandCreator.PaySimple( card, false ) );
                    }
                }
            }
            // An explicit closing request is sent only for handlers implementing
            // INeedClosureCheque.
            if( commandHandler is INeedClosureCheque )
            {
                log.Info( "CloseCheque (end), SN " + serialNumber );
                ( commandHandler as INeedClosureCheque ).CloseCheque();
            }

            // The cheque is stored only after every device request above succeeded; an exception
            // earlier leaves no record, so the same task can be retried, while this record makes
            // ChequeIsExist report a repeat.
            using( Database_Fiscal context = new Database_Fiscal( pathToFiscalDb ) )
            {
                context.Cheques.Add( new Cheque( chequeTask ) );
                context.SaveChanges();
            }

            CashRegisterResult result = null;
            // Handlers implementing ISpecificableCashRegisterResult build the result from the
            // cheque task; others return their generic current result.
            if( commandHandler is ISpecificableCashRegisterResult )
                result = ( commandHandler as ISpecificableCashRegisterResult ).GetCashRegisterResult( chequeTask );
            else
                result = commandHandler.GetCashRegisterResult();

            return result;
        }

        /// <summary>
        /// Друкуємо чек вконання y-звіту(зняття сум на початок зміни).
        /// </summary>
        /// <param name="sum">Сума операції. Має бути додатня за будь-яких умов.</param>
        /// <param name="cashier">Працівник, що проводить операцію.</param>
        /// <param name="viewManager">Менеджер для відображення спливаючих вікон і повідомлень.</param>
        /// <returns>Повертає дані про результат роботи на касовому апараті.</returns>
        public virtual CashRegisterResult DoPayIn( decimal sum, IUser cashier, IViewManager viewManager )
        {
            PluginContext.Log.Info( "DoPayIn, SN " + serialNumber );
            // Pay in sends the sum unchanged; PayIO tells the direction by sign.
            commandHandler.SendRequest( commandCreator.PayIO( sum ) );
            
            return commandHandler.GetCashRegisterResult();
        }


        /// <summary>
        /// Друкуємо чек вконання y-звіту(зняття сум на кінець зміни).
        /// </summary>
        /// <param name="sum">Сума операції. Має бути додатня за будь-яких умов.</param>
        /// <param name="cashier">Працівник, що проводить операцію.</param>
        /// <param name="viewManager">Менеджер для відображення спливаючих вікон і повідомлень.</param>
        /// <returns>Повертає дані про результат роботи на касовому апараті.</returns>
        public virtual CashRegisterResult DoPayOut( decimal sum, IUser cashier, IViewManager viewManager )
        {
            PluginContext.Log.Info( "DoPayOut, SN " + serialNumber );
            // Pay out negates the sum, so a payout of 100 is sent as -100; a negative argument
            // would flip the direction.
            commandHandler.SendRequest( commandCreator.PayIO( -1 * sum ) );
            
            return commandHandler.GetCashRegisterResult();
        }


        /// <summary>
        /// Друкуємо чек вконання X-звіту.
        /// </summary>
        /// <param name="cashier">Працівник, що проводить операцію.</param>
        /// <param name="viewManager">Менеджер для відображення спливаючих вікон і повідомлень.</param>
        /// <returns>Повертає дані про результат роботи на касовому апараті.</returns>
        public virtual CashRegisterResult DoXReport( string cashier, IViewManager viewManager )
        {
            PluginContext.Log.Info( "DoXReport, SN " + serialNumber );
            // The cashier name is passed into the X-report request.
            commandHandler.SendRequest( commandCreator.Xreport( cashier ) );
            return commandHandler.GetCashRegisterResult();
        }


        /// <summary>
        /// Друкуємо чек вконання Z-звіту.
        /// </summary>
        /// <param name="cashier">Працівник, що проводить операцію.</param>
        /// <param name="viewManager">Менеджер для відображення спливаючих вікон і повідомлень.</param>
        /// <returns>Повертає дані про результат роботи на касовому апараті.</returns>
        public virtual CashRegisterResult DoZReport( string cashierName, IViewManager viewManager )
        {
            PluginContext.Log.Info( "Z-Report, SN " + serialNumber );
            // After the Z-report, handlers implementing INeedArticleManualClear clear articles on
            // the device, and the article handler's record is always cleared, so articles are
            // treated as unprogrammed again.
            commandHandler.SendRequest( commandCreator.ZReport() );
            if( commandHandler is INeedArticleManualClear )
                ( commandHandler as INeedArticleManualClear ).ManualClearArticles();
            programArticleHandler.ClearProgramArticles();
            // The port is reconnected after every Z-report.
            connPort.Reconnect();
            // Models that set needSleepOnZreport close the port and wait 60000 ms (one minute)
            // before reconnecting; the call blocks for that whole minute.
            if( needSleepOnZreport )
            {
                connPort.Close();
                System.Threading.Thread.Sleep( 60000 );
                connPort.Reconnect();
            }
            return commandHandler.GetCashRegisterResult();
        }

        /// <summary>
        /// Метод повертає статус РРО
        /// </summary>
        /// <param name="statusFields">Дані.</param>
        /// <returns>Статус ра</returns>
        public virtual CashRegisterStatus GetCashRegisterStatus( IReadOnlyCollection<CashRegisterStatusField> statusFields )
        {
            // The status comes straight from the handler; the passed field list is not consulted
            // here.
            PluginContext.Log.Info( "GetCashRegisterStatus, SN " + serialNumber );

            return commandHandler.GetCashRegisterStatus();
        }

        /// <summary>
        /// Метод повертає дані поточної касової зміни.
        /// </summary>
        /// <returns>Результат посилання на РРО</returns>
        public virtual CashRegisterResult GetCashRegisterResult()
        {
            // Also fills serialNumber from the device result, but only when it is still empty.
            log.Info( "GetCashRegisterResult, SN " + serialNumber );
            CashRegisterResult result = commandHandler.GetCashRegisterResult();

            if( string.IsNullOrEmpty( serialNumber ) )
                serialNumber = result.SerialNumber;

            return result;
        }

        /// <summary>
        /// Повертає серійний номер фіскалу
        /// </summary>
        /// <returns>Номер ра</returns>
        public abstract string GetSerialNumber();

        /// <summary>
        /// Виконує друк період від і до звіту
        /// </summary>
        /// <param name="dateFrom">Дата від якої виконуємо друк</param>
        /// <param name="dateTo">Дата до якої виконуємо друк</param>
        /// <param name="simple">Друкуємо скорочений звіт</param>
        public virtual void GetPeriodReport( DateTime dateFrom, DateTime dateTo, bool simple )
        {
            // Sends a single request; no result is read back.
            log.Info( "GetPeriodReport, SN " + serialNumber );
            this.commandHandler.SendRequest( this.commandCreator.GetPeriodReport( dateFrom, dateTo, simple ) );
        }

        /// <summary>
        /// Виконує друк Z-звіту(артикульний)
        /// </summary>
        public virtual void GetArticulReport( bool likeZreport = false )
        {
            // With likeZreport the creator builds the article report in Z-report form.
            log.Info( "GetArticulReport, SN " + serialNumber );
            this.commandHandler.SendRequest( this.commandCreator.PrintArticulReport( likeZreport ) );
        }

        /// <summary>
        /// Перевіряємо чи вже було провдено закриття чека з таким Id
        /// </summary>
        /// <param name="chequeTask">Поточний чек</param>
        /// <returns>Map</returns>
        public Cheque ChequeIsExist( ChequeTask chequeTask )
        {
            // Two lookups run on the device database: one by the cheque task Id as primary key,
            // one for the newest cheque of the same order by CreatedDate.
            using( Database_Fiscal context = new Database_Fiscal( pathToFiscalDb ) )
            {
                var sameOperation = context.Cheques.Find( new object[] { chequeTask.Id.ToString() } );
                var lastOrderCheque = context.Cheques.Where( x => x.OrderId == chequeTask.OrderId.ToString() ).OrderByDescending( x => x.CreatedDate ).FirstOrDefault();

                if( lastOrderCheque == null && sameOperation == null )
                    return null;

                // The message names the order id, not the cheque task id.
                PluginContext.Log.Info( "Cheque with id " + chequeTask.OrderId.ToString() + " exist in db, order won`t closed" );

                // string.Equals treats two nulls as equal, so a cheque without prepayment matches
                // a stored cheque without one.
                bool prepaymentCheckout = string.Equals( GetPrepaymentFromCheque( chequeTask ), lastOrderCheque.PrepaymentsId );

                // Only a stored cheque with the same refund flag and prepayment counts as a
                // repeat; for example, a refund for an order whose stored cheque is a sale gives
                // null, and the refund is printed.
                if( chequeTask.IsRefund == lastOrderCheque.IsReturn && prepaymentCheckout )
                    return lastOrderCheque;

                return null;
            }
        }

        /// <summary>
        /// Повертаємо фейковий результат з сумою, для обробки поверненень та замовлень які вже були оплачені
        /// </summary>
        /// <returns>фейковий результат</returns>
        public virtual CashRegisterResult GetFakeFiscalResult( in ChequeTask chequeTask )
        {
            // Reads the device's current result and adjusts it as if this cheque had been printed,
            // for a cheque that is not sent again.
            PluginContext.Log.Info( "Return fake status with sum in register" );

            using( Database_Fiscal context = new Database_Fiscal( pathToFiscalDb ) )
            {
                CashRegisterResult result = commandHandler.GetCashRegisterResult();

                // Sums the card payments so that only the remaining part of the total is treated
                // as cash.
                decimal prepaymentSum = 0.00M;

                foreach( ChequePayment pPayment in chequeTask.CardPayments )
                    prepaymentSum += pPayment.Sum;

                // Success is always set to false on this estimated result.
                result.Success = false;

                // With CashSum 1000, ResultSum 300 and card payments of 100, a sale gives 1200 and
                // a refund gives 800.
                result.CashSum = ( !chequeTask.IsRefund )
                    ? result.CashSum + ( chequeTask.ResultSum - prepaymentSum )
                    : result.CashSum - ( chequeTask.ResultSum - prepaymentSum );

                // The sale counter is advanced by one only when the device reported one.
                if( result.SaleNumber != null )
                    result.SaleNumber += 1;

                // Income moves by the full ResultSum, card part included: 300 is added for a sale,
                // subtracted for a refund.
                result.TotalIncomeSum = ( !chequeTask.IsRefund )
                    ? result.TotalIncomeSum + chequeTask.ResultSum
                    : result.TotalIncomeSum - chequeTask.ResultSum;

                return result;
            }
        }

        /// <summary>
        /// Повератє даті та часу
        /// </summary>
        /// <returns>дата створення пакету REST</returns>
        public static string GetCurrentDateTime()
        {
            // Local time as 14 digits, year first down to seconds, with no separators.
            DateTime localDate = DateTime.Now;
            return localDate.ToString( "yyyyMMddHHmmss" );
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // The port exists only after StartFiscal, so Dispose before startup only logs.
            if( connPort != null )
            {
                connPort.Close();
                connPort.Dispose();
            }

            PluginContext.Log.Info( "Dispose Abstract fiscal " + serialNumber );
        }

        /// <summary>
        /// Показуємо повідомлення для ностифіскалу касира про некорректну роботу через ставку предоплати.
        /// </summary>
        /// <param name="chequeTask">Поточний чек.</param>
        /// <param name="viewManager">Поточний вьюмендер.</param>
        public void ShowPrepaymentAttentionDialog( ChequeTask chequeTask, IViewManager viewManager )
        {
            // Runs only when the cheque carries a prepayment id; answering No throws and cancels
            // closing the cheque.
            if( string.IsNullOrEmpty( GetPrepaymentFromCheque( chequeTask ) ) == false )
            {
                chequeTask.Sales.First();

                if( !viewManager.ShowYesNoPopup( "Зверніть увагу!", "Програма обробить цю предоплату з податковою ставкою _, що може бути небажаним, продовжити предоплату?" ) )
                {
                    PluginContext.Log.Info( "No tax" );
                    throw new DeviceException( "Закриття чеку відмінено" );
                }
            }
        }

        /// <summary>
        /// Обробка наявності акцизних марок у назві до страви.
        /// </summary>
        public void ProccessExciseStumpsInName( ChequeTask chequeTask )
        {
            // Goes through the items by index, since items get new marks and names.
            for( int ic = 0; ic < chequeTask.Sales.Count(); ic++ )
            {
                // Both name and comment are checked for a stamp; IsExciseStamp decides what counts
                // as one.
                bool stampInName = chequeTask.Sales[ ic ].Name.IsExciseStamp();
                bool stampInComment = chequeTask.Sales[ ic ].Comment.IsExciseStamp();

                if( !stampInComment && !stampInName )
                    log.Info( string.Format( "For dish {0} x {1} no stamp in comment and name", chequeTask.Sales[ ic ].Name, chequeTask.Sales[ ic ].Amount ) );

                // && binds tighter than ||, so this reads as (name contains the prefix and holds a
                // stamp) or the comment holds a stamp.
                if( chequeTask.Sales[ ic ].Name.Contains( FiscalPlugin.exciseStampPrefix ) && stampInName || stampInComment )
                {
                    log.Info( string.Format( "For dish {0} x {1}", chequeTask.Sales[ ic ].Name, chequeTask.Sales[ ic ].Amount ) );

                    // A stamp in the name becomes the CommodityMark, the name is replaced by the
                    // product's catalog name, and a debug journal event is submitted under the
                    // user authenticated by the configured pin.
                    if( stampInName )
                    {
                        var session = PluginContext.Operations.CreateEditSession();
                        chequeTask.Sales[ ic ].CommodityMark = chequeTask.Sales[ ic ].Name.FindExciseStamp();
                        chequeTask.Sales[ ic ].Name = PluginContext.Operations.GetProductById( chequeTask.Sales[ ic ].ProductId ).Name;
                        log.Info( "Set excise mark " + chequeTask.Sales[ ic ].CommodityMark + ", return name: " + chequeTask.Sales[ ic ].Name );
                        session.CreateJournalEvent( "Плагін РРО", Resto.Front.Api.Data.JournalEvents.Severity.Debug, $"Друк акцизної марки {chequeTask.Sales[ ic ].CommodityMark} до страви {chequeTask.Sales[ ic ].Name} у замовленні {PluginContext.Operations.TryGetOrderById( chequeTask.OrderId )?.Number}" );
                        PluginContext.Operations.SubmitChanges( PluginContext.Operations.AuthenticateByPin( FiscalPlugin.authPin ), session );
                    }

                    // The comment is used only when no mark was taken from the name, so a name
                    // stamp wins over a comment stamp.
                    if( string.IsNullOrEmpty( chequeTask.Sales[ ic ].CommodityMark ) && chequeTask.Sales[ ic ].Comment.IsExciseStamp() )
                    {
                        var session = PluginContext.Operations.CreateEditSession();
                        chequeTask.Sales[ ic ].CommodityMark = chequeTask.Sales[ ic ].Comment.FindExciseStamp();
                        log.Info( "Set excise mark from comment " + chequeTask.Sales[ ic ].CommodityMark + ", for: " + chequeTask.Sales[ ic ].Name );
                        session.CreateJournalEvent( "Плагін РРО", Resto.Front.Api.Data.JournalEvents.Severity.Debug, $"Друк акцизної марки {chequeTask.Sales[ ic ].CommodityMark} з коментаря  до страви {chequeTask.Sales[ ic ].Name} у замовленні {PluginContext.Operations.TryGetOrderById( chequeTask.OrderId )?.Number}" );
                        PluginContext.Operations.SubmitChanges( PluginContext.Operations.AuthenticateByPin( FiscalPlugin.authPin ), session );
                    }
                }
            }
        }


        /// <summary>
        /// Отримуємо id предоплати з чека
        /// </summary>
        public static string GetPrepaymentFromCheque( ChequeTask chequeTask )
        {
            // The front version decides which property exists: newer versions expose a list of
            // prepayment ids, older ones a single nullable id, both read by name through
            // reflection.
            if( FiscalPlugin.currentFrontVersion > FiscalPlugin.versionFromPrepaymentChange )
            {
                var prepaymentList = ( List<Guid> )chequeTask.GetType().GetProperty( "PrepaymentIds" ).GetValue( chequeTask, BindingFlags.GetProperty, null, null, null );

                // Only the last id of the list is used; an empty or null list gives null.
                if( prepaymentList != null && prepaymentList.Count() != 0 )
                    return prepaymentList.Last().ToString();

                return null;
            }

            // Older versions: a null id gives null, otherwise the Guid's string form.
            Guid? OrderPrepayment = (Guid?)chequeTask.GetType().GetProperty( "PrepaymentId" ).GetValue( chequeTask, BindingFlags.GetProperty, null, null, null );
            if( OrderPrepayment != null )
                return OrderPrepayment.ToString();

            return null;

        }


        /// <summary>
        /// Виконати друк коментаря з даними фіскалу реквізитів.
        /// </summary>
        /// <param name="data">Текст з фіскальними реквізитами.</param>
        public virtual void PrintTransactionAsComment( string data )
        {
            // Nothing is printed unless the text contains an RRN; after that, each detail goes on
            // its own comment line, only when its extension finds a value.
            if( data.ContainRRN() )
            {
                log.Info( "Print comment with transaction data, SN " + serialNumber );
                string bankName = data.BankId();
                if( bankName != null )
                    commandHandler.SendRequest( commandCreator.PrintComment( $"Банк: {bankName}" ) );

                string rrn = data.GetRRN();
                if( rrn != null )
                {
                    // The operation-type line is printed only together with the RRN line.
                    commandHandler.SendRequest( commandCreator.PrintComment( $"Тип операцiї: Оплата" ) );
                    commandHandler.SendRequest( commandCreator.PrintComment( $"КОД ТРАНЗ. {rrn}" ) );
                }

                string comm = data.Commission();
                if( comm != null )
                    commandHandler.SendRequest( commandCreator.PrintComment( $"Комiсiя: {comm}" ) );

                string terminalType = data.PaymentSystemName();
                if( terminalType != null )
                    commandHandler.SendRequest( commandCreator.PrintComment( $"Платiжна система: {terminalType}" ) );

                string terminalId = data.PaymentTerminalId();
                if( terminalId != null )
                    commandHandler.SendRequest( commandCreator.PrintComment( $"Термiнал: {terminalId}" ) );

                string cardNumber = data.CreditCardNUmber();
                if( cardNumber != null )
                    commandHandler.SendRequest( commandCreator.PrintComment( $"ЕПЗ: {cardNumber}" ) );

                string authorisationCode = data.ConfirmationCode();
                if( authorisationCode != null )
                    commandHandler.SendRequest( commandCreator.PrintComment( "Код авторизацiї: " + authorisationCode ) );
            }
        }

        /// <summary>
        /// Виконує друк копії Z-звіту
        /// </summary>
        /// <param name="number">Номер копії</param>
        public virtual void DoZReportCopy( int number )
        {
            // Copy printing depends on the creator, not the handler.
            log.Info( $"DoZReportCopy - {number}, SN {serialNumber}" );

            // Creators without ICanPrintZReportCopy make this throw NotImplementedException
            // instead of sending anything.
            if( this.commandCreator is ICanPrintZReportCopy )
                this.commandHandler.SendRequest( ( this.commandCreator as ICanPrintZReportCopy ).ZReportCopy( number ) );
            else
                throw new NotImplementedException( "Дана модель не підтримує друку копії Z-звіту." );
        }
    }
}
