/*
 * Connects a fiscal cash register to the Front API. The plugin constructor fills static paths and
 * version thresholds, prepares the excise-stamp database and settings, and registers the cash
 * register factory plus optional stamp-entry handlers. It keeps each handle so Dispose can release
 * it. FiscalCashRegister is the device the host drives: Setup or Start builds an AbstractFiscal
 * through FiscalBuilder, starts it, and launches a licence check through Restrict. Cheques,
 * pay-ins, pay-outs, X reports and session opening pass CheckRestrictions first; session opening
 * and data queries also pass CheckFiscalStatusBeforeOperation, which restarts the device when its
 * state is not Ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using FiscalPlugin.GlobalConfig;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace FiscalPlugin
{
	[PluginLicenseModuleId(21015808)]
	public class FiscalPlugin : IFrontPlugin
	{
		/// <summary>
		/// Host-provided data storage directory, used for the stamp database and for settings
		/// initialisation.
		/// </summary>
		public static string newPathToPluginData;
		/// <summary>
		/// Directory of the executing plugin assembly; oldFullPathToDbStumps names a stamp database
		/// file inside it.
		/// </summary>
		public static string oldPathToPluginData;
		public static string fullPathToDbStumps;
		public static string oldFullPathToDbStumps;
		/// <summary>
		/// Left null when the host version string does not parse, because Version.TryParse sets its
		/// out value to null on failure.
		/// </summary>
		public static Version currentFrontVersion;

		/// <summary>
		/// Set in the constructor to 7.5.
		/// </summary>
		public static Version versionFromPrepaymentChange;
		
		/// <summary>
		/// Set in the constructor to 7.0.
		/// </summary>
		public static Version versionCanAddManyCountProductWithCode;

		/// <summary>
		/// Set in the constructor to 7.5.
		/// </summary>
		public static Version versionFromRoundNewScheme;

		/// <summary>
		/// Copied from BarcodeScanHandler.exciseStampPrefix when the plugin is constructed.
		/// </summary>
		public static string exciseStampPrefix ;

		public static string BottleBarcodeSufix;

		public static string teamviewerId;
		
		public static int? crmid;

		public static string authPin = "PIN_PLACEHOLDER";
		
		/// <summary>
		/// Handles returned by host registration calls; Dispose releases them in the order they
		/// were added.
		/// </summary>
		private readonly List<IDisposable> registrations = new List<IDisposable>();
		private Updater updater = new Updater();

		/// <summary>
		/// Static fields are filled before the try block, so they hold values even when a
		/// registration below fails and the plugin shuts down.
		/// </summary>
		public FiscalPlugin()
		{
			newPathToPluginData = PluginContext.Integration.GetDataStorageDirectoryPath();
			oldPathToPluginData = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			fullPathToDbStumps = Path.Combine(newPathToPluginData, "ExciseStumps.db");
			oldFullPathToDbStumps = Path.Combine(oldPathToPluginData, "ExciseStumps.db");
			Version.TryParse(PluginContext.Integration.GetApplicationVersion(), out currentFrontVersion);
			versionFromPrepaymentChange = new Version(7, 5);
			versionCanAddManyCountProductWithCode = new Version(7, 0);
			versionFromRoundNewScheme = new Version(7, 5);
			exciseStampPrefix = BarcodeScanHandler.exciseStampPrefix;
			var cashRegisterFactory = new FiskalCashRegisterFactory();
			PluginContext.Log.Info($"Start initilize SQL for stump {fullPathToDbStumps}");
			// Runs outside the try block, so an exception here leaves the constructor instead of
			// reaching the catch clauses below.
			SqlConnector.InitilizeStampBd(fullPathToDbStumps);
			try
			{
				updater.SetTimer(3600000, 5000);
				// Must run before GetSettings is read, because both optional registrations below
				// depend on the loaded settings.
				ConfigHandler.InitSettings(FiscalPlugin.newPathToPluginData);
				registrations.Add(PluginContext.Operations.RegisterCashRegisterFactory(cashRegisterFactory));
				if (ConfigHandler.GetSettings().StampScanningIsEnable)
				{
					registrations.Add(BarcodeScanHandler.HandleBarcodeScanNew());
				}

				if (ConfigHandler.GetSettings().StampsButtonInOrderIsEnable)
				{
					// The handler receives a tuple: Item1 supplies the order, Item3 shows the
					// keyboard and popups, and Item2 is passed unchanged to OnStampScan.
					registrations.Add(PluginContext.Operations.AddButtonToOrderEditScreen(
						"Ввести акцизну марку для РРО",
						x =>
						{
							var items = x.Item1.Items;
							var countDishes = 1;
							var itemNames = new List<string>(from y in items
								select $"{countDishes++} " + (y is IOrderCompoundItem compoundOrderItem
									       ? compoundOrderItem.PrimaryComponent.Product.Name
									       : (y as IOrderProductItem).Product.Name));
							var result = x.Item3.ShowKeyboard("Введіть акцизну марку", "", false, 12, false, false);
							PluginContext.Log.Warn($"Process hand excise stamp {result}");
							// A null keyboard result ends the handler without touching the order.
							if (result == null) return;
							// Input that fails IsExciseStamp is rejected with a popup; otherwise
							// FindExciseStamp extracts the stamp handed to OnStampScan.
							if (!result.IsExciseStamp())
							{
								x.Item3.ShowClosePopup("Увага", "Це не акцизна марка, не можливо додати");
								PluginContext.Log.Warn($"It is not stamp: {result}");
								return;
							}

							BarcodeScanHandler.OnStampScan(result.FindExciseStamp(), x.Item1, x.Item2,
								x.Item3);
						}, null));
				}
			}
			catch (LicenseRestrictionException e)
			{
				PluginContext.Log.Warn(e.Message);
				PluginContext.Shutdown();
			}
			catch (PaymentSystemRegistrationException e)
			{
				PluginContext.Log.WarnFormat("Sample cash register factory: '{0}' wasn't registered. Reason: {1}",
					cashRegisterFactory.CodeName, e.Message);
				PluginContext.Shutdown();
			}
		}

		/// <summary>
		/// Releases the registrations first, then removes the updater timer, and only then starts
		/// the update process.
		/// </summary>
		public void Dispose()
		{
			PluginContext.Log.Info("Dispose Plugin");
			if (registrations != null)
			{
				foreach (var registration in registrations)
				{
					if (registration != null)
					{
						registration.Dispose();
					}

					PluginContext.Log.Info("Dispose registration");
				}
			}

			updater.DeleteTimer();
			updater.StartUpdateProcess();
		}
	}

	/// <summary>
	/// Derives from MarshalByRefObject so the host can call it by reference across application
	/// domain boundaries. Holds the active fiscal device, its settings and the licence-check task,
	/// and reports its progress through the state and status fields.
	/// </summary>
	internal sealed class FiscalCashRegister : MarshalByRefObject, ICashRegister
	{
		private Guid deviceId;
		private CashRegisterSettings settings;

		/// <summary>
		/// Stays Creation with its initial status until Setup or Start runs; GetDeviceInfo reports
		/// these two fields to the host.
		/// </summary>
		private State state = State.Creation;
		private string status = "Запуск";
		private AbstractFiscal fiscalDevice;
		private FiscalBuilder fiscalBuilder;
		private FiscalCashRegisterSettings allSettings;
		/// <summary>
		/// Null until Setup or Start succeeds or CheckRestrictions creates it; while it is still
		/// running, licence-checked operations are refused.
		/// </summary>
		private Task licenseCheckTask;
		private Logger log = Logger.GetLogger();
		public Restrict restrict;
		

		/// <summary>
		/// Only stores settings and creates the builder; fiscalDevice stays null until Setup or
		/// Start runs.
		/// </summary>
		public FiscalCashRegister(Guid deviceId, CashRegisterSettings settings)
		{
			log.Info("FiscalCashRegister constructor");
			allSettings = new FiscalCashRegisterSettings(settings);
			fiscalBuilder = new FiscalBuilder();
			this.settings = settings;
			this.deviceId = deviceId;
		}

		public Guid DeviceId
		{
			get { return deviceId; }
		}

		public string DeviceName
		{
			get { return "Фіскал Dao"; }
		}

		public void CustomerDisplayIdle(TimeSpan timeToIdle)
		{
			throw new NotImplementedException();
		}

		public void CustomerDisplayText(CustomerDisplayTextTask task)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Reads parameters by position, in the order GetQueryInfo declares them; for example,
		/// GetPeriodReport takes From, To and Simple as indexes 0, 1 and 2.
		/// </summary>
		public DirectIoResult DirectIo(CommandExecute execute)
		{
			switch (execute.Name)
			{
				case "GetPeriodReport":
					fiscalDevice.GetPeriodReport(Convert.ToDateTime(execute.Parameters[0].Value),
						Convert.ToDateTime(execute.Parameters[1].Value), Convert.ToBoolean(execute.Parameters[2].Value));
					break;
				case "PrintArticulReport":
					fiscalDevice.GetArticulReport(Convert.ToBoolean(execute.Parameters[0].Value));
					break;
				case "ZReportCopy":
					fiscalDevice.DoZReportCopy(Convert.ToInt32(execute.Parameters[0].Value));
					break;
			}

			// Also returned for a command name that matches no case, in which case nothing is
			// executed.
			return new DirectIoResult
			{
				Message = "Готово"
			};
		}

		public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
		{
			throw new NotImplementedException();
		}

		public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager)
		{
			CheckRestrictions();
			CashRegisterResult result = fiscalDevice.DoCheque(chequeTask, viewManager);
			// Cleared on every result this class returns, so the host never receives an income
			// total from the device.
			result.TotalIncomeSum = null;
			return result;
		}

		public void DoCorrection(CorrectionTask task, IViewManager viewManager)
		{
			throw new NotImplementedException();
		}

		public void DoOpenSession(IUser cashier, IViewManager viewManager)
		{
			CheckFiscalStatusBeforeOperation();
			PluginContext.Log.Info("Check licence before DoOpenSession");
			CheckRestrictions();
			log.Info("DoOpenSession");
			fiscalDevice.DoOpenShift(cashier.Name, viewManager);
		}


		public void DoOpenSession(string cashierName, string cashierTaxpayerId, IViewManager viewManager)
		{
			CheckFiscalStatusBeforeOperation();
			PluginContext.Log.Info("Check licence before DoOpenSession");
			CheckRestrictions();
			PluginContext.Log.Info("DoOpenSession");
			fiscalDevice.DoOpenShift(cashierName, viewManager);
		}

		public CashRegisterResult DoPayIn(decimal sum, IUser cashier, IViewManager viewManager)
		{
			CheckRestrictions();
			CashRegisterResult result = fiscalDevice.DoPayIn(sum, cashier, viewManager);
			result.TotalIncomeSum = null;
			return result;
		}

		public CashRegisterResult DoPayOut(decimal sum, IUser cashier, IViewManager viewManager)
		{
			CheckRestrictions();
			CashRegisterResult result = fiscalDevice.DoPayOut(sum, cashier, viewManager);
			result.TotalIncomeSum = null;
			return result;
		}

		public CashRegisterResult DoXReport(IUser cashier, IViewManager viewManager)
		{
			CheckRestrictions();
			CashRegisterResult result =
				fiscalDevice.DoXReport((cashier != null) ? cashier.Name : "Касир", viewManager);
			result.TotalIncomeSum = null;
			return result;
		}

		public CashRegisterResult DoXReport(string cashier, string cashierTaxpayerId, IViewManager viewManager)
		{
			CheckRestrictions();
			CashRegisterResult result = fiscalDevice.DoXReport(cashier, viewManager);
			result.TotalIncomeSum = null;
			return result;
		}

		/// <summary>
		/// Neither the licence check nor the status check runs before the Z report.
		/// </summary>
		public CashRegisterResult DoZReport(ICafeSession cafeSession, IUser cashier, bool printEklzReport,
			IViewManager viewManager)
		{
			CashRegisterResult result =
				fiscalDevice.DoZReport((cashier != null) ? cashier.Name : "Касир", viewManager);
			result.TotalIncomeSum = null;
			return result;
		}

		public CashRegisterResult DoZReport(string cashierName, string cashierTaxpayerId, bool printEklzReport,
			IViewManager viewManager)
		{
			CashRegisterResult result =
				fiscalDevice.DoZReport((cashierName != null) ? cashierName : "Касир", viewManager);
			result.TotalIncomeSum = null;
			return result;
		}

		/// <summary>
		/// Restarts the device first when it is not Ready, so data is read from a started device.
		/// </summary>
		public CashRegisterResult GetCashRegisterData()
		{
			CheckFiscalStatusBeforeOperation();
			CashRegisterResult result = fiscalDevice.GetCashRegisterResult();
			result.TotalIncomeSum = null;
			return result;
		}

		/// <summary>
		/// Returns fixed capabilities; the null-conditional log call allows this before any device
		/// exists.
		/// </summary>
		public CashRegisterDriverParameters GetCashRegisterDriverParameters()
		{
			PluginContext.Log.Info("GetCashRegisterDriverParameters " + fiscalDevice?.serialNumber);
			return new CashRegisterDriverParameters
			{
				CanPrintText = true,
				SupportsPayInAfterSessionClose = false,
				CanPrintBarcode = true,
				CanPrintQRCode = true,
				CanUseFontSizes = true,
				Font0Width = 44,
				Font1Width = 42,
				Font2Width = 22,
				IsCancellationSupported = false,
				ZeroCashOnClose = false,
				IsBillTaskSupported = false,
			};
		}

		/// <summary>
		/// Passes the request straight to the device, so it needs Setup or Start to have created
		/// one.
		/// </summary>
		public CashRegisterStatus GetCashRegisterStatus(IReadOnlyCollection<CashRegisterStatusField> statusFields)
		{
			return fiscalDevice.GetCashRegisterStatus(statusFields);
		}

		public DeviceInfo GetDeviceInfo()
		{
			log.Info("GetDeviceInfo " + fiscalDevice?.serialNumber);
			return new DeviceInfo
			{
				Settings = settings,
				State = state,
				Comment = status
			};
		}

		/// <summary>
		/// The command names and parameter order listed here are exactly what DirectIo matches and
		/// reads by index.
		/// </summary>
		public QueryInfoResult GetQueryInfo()
		{
			PluginContext.Log.Info("GetQueryInfo  " + fiscalDevice?.serialNumber);

			var result = new List<SupportedCommand>
			{
				new SupportedCommand("GetPeriodReport", "Періодичний звіт")
				{
					Parameters = new List<RequiredParameter>
					{
						new RequiredParameter("From", "From", "Від", "datetime"),
						new RequiredParameter("To", "To", "До", "datetime"),
						new RequiredParameter("Simple", "Simple", "Скорочений", "bool")
					}
				},
				new SupportedCommand("ZReportCopy", "Копія z-звіту (якщо підтримується)")
				{
					Parameters = new List<RequiredParameter>
					{
						new RequiredParameter("Znumber", "Znumber", "Номер звіту", "int")
					}
				},
				new SupportedCommand("PrintArticulReport",
					"Друк звіту по реалізованих артикулах")
					{
						Parameters = new List<RequiredParameter>()
						{
							new RequiredParameter("Z3report", "Z3report", "Z3 з обнуленням?", "bool")
						}
					}
			};
			return new QueryInfoResult
			{
				SupportedCommands = result
			};
		}

		public bool IsDrawerOpened()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Only writes a log entry; no drawer command is sent.
		/// </summary>
		public void OpenDrawer(IUser cashier, IViewManager viewManager)
		{
			PluginContext.Log.Info("Open Drawer  " + fiscalDevice?.serialNumber);
		}

		public void OpenDrawer(string cashierName, string cashierTaxpayerId, IViewManager viewManager)
		{
			return;
		}

		public void PrintText(string text)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Disposes the device but keeps the reference, so Setup and Start will dispose it again
		/// before replacing it.
		/// </summary>
		public void RemoveDevice()
		{
			PluginContext.Log.Info("Remove device");
			if (fiscalDevice != null)
			{
				fiscalDevice.Dispose();
			}
		}
		
		/// <summary>
		/// Rebuilds settings from the host's copy, disposes any previous device and starts a new
		/// one. State turns Ready before the licence check starts, and any exception, including one
		/// from Restrict, sets Error with its message.
		/// </summary>
		public void Setup(DeviceSettings settings)
		{
			try
			{
				PluginContext.Log.Info("Setup device");
				allSettings = new FiscalCashRegisterSettings((CashRegisterSettings) settings);
				this.settings = (CashRegisterSettings) settings;
				SetState(State.Connecting, "Запуск");
				if (fiscalDevice != null)
				{
					fiscalDevice.Dispose();
				}

				fiscalDevice = fiscalBuilder.CreateFiscal(allSettings);
				FiscalConfig config = new FiscalConfig(allSettings);
				fiscalDevice.StartFiscal(config);
				SetState(State.Ready, "Запущено");
				PluginContext.Log.Info("Device start success");
				restrict = new Restrict(fiscalDevice.serialNumber, fiscalDevice.pathToFiscalDb);
				licenseCheckTask = restrict.Start(this.SetState);
			}
			catch (Exception e)
			{
				SetState(State.Error, "Помилка запуску фр " + e.Message);
				PluginContext.Log.Info("Помилка запуску фр " + e.Message + " " + e.StackTrace);
			}
		}

		/// <summary>
		/// Same sequence as Setup, but it reuses the stored allSettings instead of taking new
		/// settings from the host.
		/// </summary>
		public void Start()
		{
			try
			{
				PluginContext.Log.Info("Start device");
				SetState(State.Connecting, "Запускається");
				if (fiscalDevice != null)
				{
					fiscalDevice.Dispose();
				}

				fiscalDevice = fiscalBuilder.CreateFiscal(allSettings);
				FiscalConfig config = new FiscalConfig(allSettings);
				fiscalDevice.StartFiscal(config);
				SetState(State.Ready, "Запущено");
				restrict = new Restrict(fiscalDevice.serialNumber, fiscalDevice.pathToFiscalDb);
				PluginContext.Log.Info("Device start success");
				licenseCheckTask = restrict.Start(this.SetState);
			}
			catch (Exception e)
			{
				SetState(State.Error, "Помилка запуску фр: " + e.Message);
				PluginContext.Log.Info("Помилка запуску фр " + e.Message);
				PluginContext.Log.Info( e.StackTrace);
			}
		}

		public void Stop()
		{
			SetState(State.Disconnecting, "Зупиняємо");
			fiscalDevice?.Disconnect();
			PluginContext.Log.Info("Stop device");
			// The final state is Error, so the next operation that calls
			// CheckFiscalStatusBeforeOperation tries to restart the device.
			SetState(State.Error, "Зупинено");
		}

		/// <summary>
		/// Also passed to Restrict.Start as a callback, letting the licence check change the
		/// reported state and status.
		/// </summary>
		private void SetState(State st, string message = null)
		{
			state = st;
			status = message;
		}

		public CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task)
		{
			// Returns an empty result without consulting the device.
			return new CheckFfd12MarkingResult();
		}

		/// <summary>
		/// Example: called right after Setup while the licence task is still running, it throws and
		/// asks the user to retry in a minute. Once the task has finished and the licence is
		/// current, it returns silently. An expired licence triggers one blocking recheck before
		/// the exception.
		/// </summary>
		private void CheckRestrictions()
		{
			
			if (licenseCheckTask is null)
			{
				log.Info($"Task for check licence is null, start additional check");
				if (restrict is null)
				{
					// Restrict needs a serial number, so it is read from the device when the
					// stored one is empty.
					if (string.IsNullOrEmpty(fiscalDevice.serialNumber)) fiscalDevice.serialNumber = fiscalDevice.GetSerialNumber();
					restrict = new Restrict(fiscalDevice.serialNumber, fiscalDevice.pathToFiscalDb);
				}
				licenseCheckTask = restrict.Start(this.SetState);
			}
			if (!licenseCheckTask.IsCompleted)
			{
				log.Info($"Запит ліцензії у процесі, потрібно зачекати 1 хвилину і спробувати повторно");
				throw new DeviceException($"Запит ліцензії у процесі, потрібно зачекати 1 хвилину і спробувати повторно");
			}

			if (!restrict.LicenceIsActual())
			{
				log.Info("Licence is expired, start check");
				// Blocks the calling operation until a fresh check finishes; the result of this
				// check is not stored in licenseCheckTask.
				restrict.Start(this.SetState).Wait();
				if (!restrict.LicenceIsActual()) throw new DeviceException($"Немає ліцензії для фіскалу з серійним номером: {fiscalDevice.serialNumber}");
			}
		}

		/// <summary>
		/// Makes exactly one restart attempt through Start; if the state is still not Ready, the
		/// DeviceException carries the status text Start recorded.
		/// </summary>
		private void CheckFiscalStatusBeforeOperation()
		{
			if (state != State.Ready)
			{
				PluginContext.Log.Info("Fiscal device not working, try start...");
				Start();
				if (state != State.Ready)
				{
					Logger.GetLogger().Error($"Error start fiscal: {status}");
					throw new DeviceException($"Не вдалося запустити пристрій {status}");
				}
			}
			
		}
		
		
	}

}
