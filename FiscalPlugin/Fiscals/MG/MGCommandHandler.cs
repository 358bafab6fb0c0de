/*
 * Sends packets from MGCommandCreator to the fiscal register through the HttpClient taken from the
 * connection port. It checks each reply for HTTP and device errors and maps the state and payment
 * JSON into the host's result objects. SetPort must run before any request, because neither
 * constructor sets httpClient. Both constructors first switch on the framework's lenient header
 * parsing through reflection. Every exchange goes through SendRequest, which blocks on the async
 * calls and raises failures as DeviceException or the underlying SocketException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FiscalPlugin.PacketInfo;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Device.Results;
using System.Net.Http;
using FiscalPlugin.Fiscals.MG.MGJsonModels.Response;
using Newtonsoft.Json;
using Resto.Front.Api.Exceptions;
using System.Net.Sockets;
using System.Reflection;
using System.Net.Configuration;

namespace FiscalPlugin.Fiscals.MG
{
    class MGCommandHandler : CommandHandler
    {
        /// <summary>
        /// Stays null until SetPort copies the port's client; every request of this handler uses
        /// it.
        /// </summary>
        HttpClient httpClient;
        
        public MGCommandHandler()
        {
            if (ToggleAllowUnsafeHeaderParsing(true))
                Logger.GetLogger().Info("Set Enable UseUnsafeHeaderParsing");
        }

        public MGCommandHandler(CommandCreatorBase commandCreator) : base(commandCreator)
        {
            if (ToggleAllowUnsafeHeaderParsing(true))
                Logger.GetLogger().Info("Set Enable UseUnsafeHeaderParsing");
        }

        public override CashRegisterResult GetCashRegisterResult()
        {
            // Makes two device requests, state and payments report; the date field comes from the
            // host clock.
            var state = GetState();
            string serial = state.Serial;
            List<PaymentsSumInMemory> resultOfAllSales = JsonConvert.DeserializeObject<List<PaymentsSumInMemory>>(
                ((MGPacket)SendRequest(((MGCommandCreator)commandCreator).GetPaymentsReport())).json);

            // The first entry's sum becomes the first value and the total of all entries the
            // second: payments of 100 and 25 give 100 and 125. An empty list makes the [0] index
            // throw.
            return new CashRegisterResult(resultOfAllSales[0].sum,
                resultOfAllSales.Sum((x) => x.sum),
                state.CurrZ,
                serial,
                state.CurrDi,
                state.ChkId,
                date: this.GetDateTime().ToString());
        }

        public override CashRegisterStatus GetCashRegisterStatus()
        {
            var state = GetState();

            return new CashRegisterStatus()
            {
                SessionStatus = state.BegSmen
            };
        }

        public override DateTime GetDateTime()
        {
            return DateTime.Now;
        }

        public override string GetSerialNumber()
        {
            return JsonConvert.DeserializeObject<State>(
                ((MGPacket)SendRequest(commandCreator.GetSerialNumber())).json
                ).Serial;
        }

        public bool ParseError(string json)
        {
            // The decoded description is discarded: any JSON that deserializes returns true, and
            // malformed JSON throws.
            MGErrors.GetErrorDescriptions(JsonConvert.DeserializeObject<ErrorRoot>(json));
            return true;
        }

        public override void PrepareSaleName(ChequeSale sale)
        {
            if (sale == null)
                return;
            string taricCode;
            // GetNameWithoutCodeUKTZED supplies the printed name and passes a code back through
            // taricCode, which may be null.
            sale.Name = sale.GetNameWithoutCodeUKTZED(out taricCode);

            // A TaricCode already set on the sale is kept; a code from the name only fills an
            // empty one.
            if (taricCode != null && string.IsNullOrEmpty(sale.TaricCode))
                sale.TaricCode = taricCode;
        }

        public override ISimplePacket SendRequest(ISimplePacket packet)
        {
            // Null packets come from operations MGCommandCreator leaves unbuilt, so they send
            // nothing and return null.
            if (packet == null) return null;
            MGPacket mgPacket = (MGPacket)packet;
            HttpResponseMessage httpResponse = null;
            try
            {
                if (mgPacket.httpRequestType == HttpRequestType.GET)
                {
                    Logger.GetLogger().Info("Send GET request " + mgPacket.uriPath);
                    // .Result blocks until the reply arrives and wraps a failed request in an
                    // AggregateException, which the catch below unwraps.
                    httpResponse = httpClient.GetAsync(mgPacket.uriPath).Result;
                }
                else if (mgPacket.httpRequestType == HttpRequestType.POST)
                {
                    Logger.GetLogger().Info("Send POST request " + mgPacket.uriPath + " \n\r " + mgPacket.json);
                    var content = new StringContent(mgPacket.json);
                    var req = new HttpRequestMessage(HttpMethod.Post, mgPacket.uriPath)
                    {
                        Content = content
                    };
                    // StringContent sets its own Content-Type, and Add throws on this single-value
                    // header while one is present, so it is removed first.
                    req.Content.Headers.Remove("Content-Type");
                    req.Content.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                    req.Headers.Add("Accept-Language", "uk-UA, en, *");
                    req.Headers.Add("Accept-Encoding", "deflate, gzip");

                    httpResponse = httpClient.SendAsync(req).Result;
                }
                Logger.GetLogger().Info($"Request done, status {httpResponse?.StatusCode}");
                // httpResponse is still null only when the packet's method is neither GET nor
                // POST.
                if (httpResponse == null)
                {
                    Logger.GetLogger().Error("Empty http response");
                    throw new DeviceException("Немає відповіді фіскалу");
                }

                string responseString = httpResponse.Content.ReadAsStringAsync().Result;
                Logger.GetLogger().Info("Response: " + responseString);
                // On a non-success status the raw body becomes the exception message.
                if (httpResponse.IsSuccessStatusCode == false)
                {
                    Logger.GetLogger().Error(responseString);
                    throw new DeviceException(responseString);
                }

                // A successful HTTP reply can still carry a device error in its JSON, and MGErrors
                // turns that into readable text.
                if (IsErrorAnswer(responseString))
                    throw new DeviceException(MGErrors.GetErrorDescriptions(
                        JsonConvert.DeserializeObject<ErrorRoot>(responseString)));

                // The reply keeps the request's type, method and path; callers read its json
                // field.
                return new MGPacket(httpResponse.Content, mgPacket);
            }
            catch (Exception e)
            {
                Logger.GetLogger().Error(e.Message);
                Logger.GetLogger().Error(e.StackTrace);
                // When the third-level inner exception is a SocketException, it is thrown in place
                // of the outer one so callers see the connection error. Any other failure is
                // rethrown as caught.
                if (e.InnerException != null)
                {
                    Logger.GetLogger().Error(e.InnerException.Message);
                    Logger.GetLogger().Error(e.InnerException.StackTrace);

                    if (e.InnerException.InnerException != null)
                    {
                        Logger.GetLogger().Error(e.InnerException.InnerException.Message);
                        if (e.InnerException.InnerException.InnerException != null)
                            if (e.InnerException.InnerException.InnerException.GetType() == typeof(SocketException))
                            {
                                Logger.GetLogger().Error(e.InnerException.InnerException.InnerException.Message);
                                Logger.GetLogger().Error(e.InnerException.InnerException.InnerException.StackTrace);
                                throw e.InnerException.InnerException.InnerException;
                            }
                    }
                }
                throw e;
            }

        }

        public override void SetPort(ConnectionPort _port)
        {
            connPort = _port;
            // Until this runs, SendRequest has no client to send with.
            httpClient = _port.httpClient;
        }

        public MGJsonModels.Response.State GetState()
        {
            // Used by GetCashRegisterResult and GetCashRegisterStatus; each call is a fresh device
            // request.
            return JsonConvert.DeserializeObject<MGJsonModels.Response.State>(
                                ((MGPacket)SendRequest(commandCreator.GetStatus())).json);
        }

        public bool IsErrorAnswer(string jsonForCheck)
        {
            // Plain substring tests on the raw text match only compact JSON whose first key is
            // err, holding either an object with e or an array of objects. An empty "err":[] does
            // not match.
            if (jsonForCheck.Contains(@"{""err"":{""e"""))
                return true;
            if (jsonForCheck.Contains(@"{""err"":[{"))
                return true;
            return false;
        }

        public static bool ToggleAllowUnsafeHeaderParsing(bool enable)
        {
            Logger.GetLogger().Info("Try set UseUnsafeHeaderParsing");
            // Finds the System.Net configuration assembly and sets the private
            // useUnsafeHeaderParsing field on the internal SettingsSectionInternal instance, the
            // value behind the config switch of that name. If the type, the static Section
            // property or the field is missing, it logs which one and returns false.
            Assembly assembly = Assembly.GetAssembly(typeof(SettingsSection));
            if (assembly != null)
            {
                Type type = assembly.GetType("System.Net.Configuration.SettingsSectionInternal");
                if (type != null)
                {
                    object obj = type.InvokeMember("Section",
                        BindingFlags.Static
                        | BindingFlags.GetProperty
                        | BindingFlags.NonPublic, null,
                        null, new object[0]);
                    if (obj != null)
                    {
                        FieldInfo fieldInfo = type.GetField(
                            "useUnsafeHeaderParsing",
                            BindingFlags.NonPublic
                            | BindingFlags.Instance);
                        if (fieldInfo != null)
                        {
                            // Changes the setting for the whole process, not just this handler's
                            // client.
                            fieldInfo.SetValue(obj, enable);
                            Logger.GetLogger().Info("Set enable UseUnsafeHeaderParsing");
                            return true;
                        }
                        else
                            Logger.GetLogger().Info("No field useUnsafeHeaderParsing");
                    }
                    else
                        Logger.GetLogger().Info("No member Section");
                }
                else
                    Logger.GetLogger().Info("No type System.Net.Configuration.SettingsSectionInternal");
            }
            else
                Logger.GetLogger().Info("No assembly SettingsSection");
            Logger.GetLogger().Info("Fail UseUnsafeHeaderParsing");
            return false;
        }

        /// <summary>
        /// These binary-protocol and cancellation operations always throw on this HTTP device.
        /// </summary>
        public override bool ParseError(byte[] data)
        {
            throw new NotSupportedException();
        }

        public override bool TryCancelOpenedCheque()
        {
            throw new NotSupportedException();
        }

        public override bool TrySendDataAndUnlockFiscal()
        {
            throw new NotSupportedException();
        }
    }
}
