/*
 * Checks the license for one fiscal number. Start first tries a license file stored beside the
 * database, whose signature and RSA public key blob are kept in the Lic_Data table. It asks the
 * license server over TCP when the file is missing, fails verification or has expired. A verified
 * server answer is written back to the file and to Lic_Data and kept in licAnswer, which
 * LicenceIsActual reads. SetTimer repeats the server request periodically, and a failed server
 * request falls back to the file again.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net.Security;
using System.Net.Sockets;
using Resto.Front.Api;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;
using TcpConnectWrap;
using TcpConnectWrap.Models;
using Resto.Front.Api.Data.Organization;
using System.Threading;

namespace FiscalPlugin
{
    public class Restrict
    {
        private static int port = 8888;
        private static string address = "lic.license-vendor.example";
        private string fiscalNumber;
        private string pathToLicFile; 
        private string pathToDataBase;
        private byte[] licFromFile;
        private byte[] licFromServer;
        private MessageHandler messageHandler;
        /// <summary>
        /// Created only in Start. Both loaders import a public key blob into it before verifying,
        /// so GetLicFromFile and GetLicGlobal need Start to have run first.
        /// </summary>
        private RSACryptoServiceProvider rsa;
        private const int timerDelay = 60 * 60 * 1000; //час
        private const int timerStart = 80 * 1000; //старт через 80 секунд
        private Timer timerCheck;
        /// <summary>
        /// Holds the last license result. Start and each timer tick write it, and LicenceIsActual
        /// reads it.
        /// </summary>
        private LicAnswer licAnswer;

        public Restrict(String fn, String pathToDb)
        {
            PluginContext.Log.Info("Create restrict object: " + fn + " " + pathToDb + " ");
            fiscalNumber = fn;
            // The license file sits in the database folder and is named after the fiscal number;
            // for example, fiscal number 123 with database data\ABC.db gives data\123.lic.
            pathToLicFile = Path.Combine(Path.GetDirectoryName(pathToDb), fiscalNumber + ".lic");
            pathToDataBase = pathToDb;
            
            messageHandler = new MessageHandler();
        }

        /// <summary>
        /// Runs the whole check on a thread-pool thread and reports problems through action with a
        /// user-facing message. The .Result calls block that worker thread, not the caller.
        /// </summary>
        public async Task Start(Action<State, string> action)
        {
            await Task.Run(() => 
            {
                PluginContext.Log.Info("Сheck License " + fiscalNumber);
                rsa = new RSACryptoServiceProvider(1024);

                LicAnswer lic = null;
                
                // With no fiscal number nothing is checked, and licAnswer keeps its previous
                // value.
                if (String.IsNullOrEmpty(fiscalNumber))
                    return;
                if (LicFileIsExist().Result)
                {
                    Logger.GetLogger().Info("License file exist, check.");
                    lic = GetLicFromFile().Result;
                    // A file license that fails verification or has already ended is replaced by a
                    // server request, which itself falls back to the file on any error.
                    if (lic == null || lic.to < DateTime.Now)
                        lic = GetLicGlobal().Result;
                }
                else
                {
                    Logger.GetLogger().Info("License file not exist, request.");
                    lic = GetLicGlobal().Result;
                }
                // A null result means that neither source produced a verified license.
                if (lic == null)
                    action(State.Failed, "Не можливо перевірити ліцензію, дивіться лог");
                else
                {
                    if (lic.isError)
                        action(State.Failed, "Ліцензія відсутня на даний СН");
                    if (lic.to < DateTime.Now)
                        action(State.Failed, "Ліцензія відсутня, діяла до " + lic.to);
                }
                // The result is stored even when it is an error or has expired, so LicenceIsActual
                // decides from its active flag and end date.
                licAnswer = lic;

                return;
            });
        }

        /// <summary>
        /// Проверка наличия файла лицензии
        /// </summary>
        public async Task<bool> LicFileIsExist()
        {
            return await Task.Run(() => new FileInfo(pathToLicFile).Exists);
        }

        /// <summary>
        /// Получение лицензии из файла
        /// </summary>
        public async Task<LicAnswer> GetLicFromFile()
        {
            try
            {
                if (!(await LicFileIsExist()))
                {
                    PluginContext.Log.Info("No lic file " + fiscalNumber);
                    return null;
                }

                // The file holds base64 text, which is decoded back into the serialized LicAnswer
                // bytes only after the signature check passes.
                licFromFile = File.ReadAllBytes(pathToLicFile);
                using (var ctx = new Database_Fiscal(pathToDataBase))
                {
                    // Only the first Lic_Data row is used. It holds the key blob and signature
                    // saved by the last successful server exchange.
                    var query = ctx.LicData.FirstOrDefault();
                    if (query == null)
                    {
                        PluginContext.Log.Info("LicData in db is null");
                        return null;
                    }
                    // Cert is a base64 CSP key blob, and importing it sets the key that rsa
                    // verifies with.
                    rsa.ImportCspBlob(Convert.FromBase64String(query.Cert));

                    if(await messageHandler.VerifySign(Encoding.UTF8.GetString(licFromFile), query.Signature, rsa))
                    {
                        PluginContext.Log.Info("License verified " + fiscalNumber);

                        var licData = await messageHandler.Deserialization<LicAnswer>(Convert.FromBase64String(Encoding.UTF8.GetString(licFromFile)));
                        Logger.GetLogger().Info(String.Format("License from file: from {0}, to {1}", licData.from, licData.to));
                        return licData;
                    }
                    else
                        PluginContext.Log.Info("License in file not verified " + fiscalNumber);
                    return null;
                }
            } catch(Exception ex)
            {
                // Any read, database or key error is logged and treated as having no license.
                PluginContext.Log.Info("Licence file not find or not opened, exception: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Получение лицензии с сервера
        /// </summary>
        public async Task<LicAnswer> GetLicGlobal()
        {
            PluginContext.Log.Info("Get licence from server " + fiscalNumber);

            byte[] licDataFromServer = null;
            String lic64FromServer = null;
            AdditionalLicData additionalData = null;
            
            NetworkStream stream = null;
            TcpClient client = new TcpClient();
            try
            {
                // Connecting and the TLS handshake run on a thread-pool thread. A refused
                // connection, or a certificate rejected by ValidateServerCertificate, throws and
                // lands in the catch.
                stream = await Task.Run(() =>
                {
                     client.Connect(address, port);
                     var s = client.GetStream();
                     SslStream ssl = new SslStream(s, false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null);
                     ssl.AuthenticateAsClient(address);
                     return s;
                });
                
                var resto = PluginContext.Operations.GetHostRestaurant();
                var crmIdResto = resto.GetType().GetProperty("CrmId").GetValue(resto, System.Reflection.BindingFlags.GetProperty, null, null, null) as int?;
                int? crmId = resto.CrmId.Value;
                // The request carries this fiscal number, the restaurant's CRM id and its company
                // name.
                var llr = new LicRequest() { indentifier = fiscalNumber, project = "RRO", CRMID = crmIdResto, RMS = resto.CompanyName };
                await messageHandler.SerializeAndWrite<LicRequest>(stream, llr);

                // The server reply is read as two messages in order: first the serialized license
                // as raw bytes, then additional data holding the public key and the signature over
                // those bytes.
                licDataFromServer = await messageHandler.ReadBytes<LicAnswer>(stream);
                lic64FromServer = Convert.ToBase64String(licDataFromServer);
                additionalData = await messageHandler.Read<AdditionalLicData>(stream);
                rsa.ImportCspBlob(Convert.FromBase64String(additionalData.certificate.openCert));
                
                if (licDataFromServer == null)
                    throw new Exception("Lic data from server empty");

                if (!await messageHandler.VerifySign(licDataFromServer, additionalData.signature, rsa))
                    throw new Exception("Verify sign error");

                var answerLic = await messageHandler.Deserialization<LicAnswer>(licDataFromServer);
                Logger.GetLogger().Info(String.Format("License answer from server: from: {0}, to: {1}", answerLic.from, answerLic.to));

                // The file is rewritten only when its base64 content differs from the new license,
                // for example after a renewal; File.Create truncates an existing file.
                if (await LicFileIsExist())
                {
                    if(Convert.ToBase64String(File.ReadAllBytes(pathToLicFile)) != lic64FromServer)
                    {
                        FileStream fs2 = File.Create(pathToLicFile);
                        var arrData2 = Encoding.UTF8.GetBytes(lic64FromServer);
                        fs2.Write(arrData2, 0, arrData2.Length);
                        fs2.Flush();
                        fs2.Dispose();
                    }
                }
                else
                {
                    FileStream fs2 = File.Create(pathToLicFile);
                    var arrData2 = Encoding.UTF8.GetBytes(lic64FromServer);
                    fs2.Write(arrData2, 0, arrData2.Length);
                    fs2.Flush();
                    fs2.Dispose();
                }
                // At most one Lic_Data row is created here. Later exchanges overwrite its key and
                // signature when they change and always refresh ExchangeDate, so later file checks
                // verify against the data that matches the file just written.
                using (var ctx = new Database_Fiscal(pathToDataBase))
                {
                    var query = ctx.LicData.FirstOrDefault();
                    if (query == null)
                    {
                        ctx.LicData.Add(new Lic_Data()
                        {
                            Id = Guid.NewGuid().ToString(),
                            Cert = additionalData.certificate.openCert,
                            Signature = additionalData.signature,
                            CreatedDate = DateTime.Now,
                            ExchangeDate = DateTime.Now
                        });
                    }
                    else
                    {
                        if (query.Cert != additionalData.certificate.openCert)
                        {
                            query.Cert = additionalData.certificate.openCert;
                        }
                        if (query.Signature != additionalData.signature)
                        {
                            query.Signature = additionalData.signature;
                        }
                        query.ExchangeDate = DateTime.Now;
                    }
                    ctx.SaveChanges();
                }

                stream.Close();
                client.Close();
                return answerLic;
            }
            catch (Exception ex)
            {
                if (stream != null) 
                    stream.Close();
                if (client != null)
                    client.Close();
                PluginContext.Log.WarnFormat("Exception: {0}", ex.Message);
                PluginContext.Log.Warn(ex.StackTrace);
                if (ex.InnerException != null)
                {
                    PluginContext.Log.InfoFormat("Inner exception: {0}", ex.InnerException.Message);
                    PluginContext.Log.Warn(ex.InnerException.StackTrace);
                }
                return await GetLicFromFile();
            }
        }

        /// <summary>
        /// Проверяет, актуальна ли лицензия
        /// </summary>
        public bool LicenceIsActual()
        {
            // Requires both the active flag and a future end date. A null result, for example
            // before Start has finished, counts as not actual.
            if (licAnswer == null)
                return false;
            if (licAnswer.active && DateTime.Now < licAnswer.to)
                return true;
            return false;
        }
        
        /// <summary>
        /// Проверка сертификата
        /// </summary>
        public static bool ValidateServerCertificate(Object sender, X509Certificate certificate, 
            X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Accepts the server only when the platform reports no chain, name or availability
            // errors. Any error is logged, and the handshake then fails.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                return true;
            PluginContext.Log.InfoFormat("Certificate error: {0}", sslPolicyErrors);
            return false;
        }

        /// <summary>
        /// Задать таймер
        /// </summary>
        /// <param name="period">Период в мс</param>
        public void SetTimer(int period = timerDelay, int firstStart = timerStart)
        {
            // The first call creates the timer, and later calls only reschedule it. With the
            // defaults, the first server check runs 80 s later and then every 3600 s.
            if(timerCheck == null)
            {
                PluginContext.Log.Info(String.Format("Set timer licence check: start {0} sec, repeat {1} sec", firstStart / 1000, period / 1000));
                timerCheck = new Timer(async (state) =>
                {
                    // Each tick replaces licAnswer with the server result, or with the file
                    // license when the server fails, so LicenceIsActual follows the latest check.
                    licAnswer = await GetLicGlobal();
                }, this, firstStart, period);
            }
            else
            {
                // Timer.Change returns whether the reschedule succeeded, and that flag is what
                // gets logged.
                PluginContext.Log.Info(String.Format("Change backup timer: {0}", timerCheck.Change(firstStart, period)));
            }
        }
        
        /// <summary>
        /// Удалить таймер
        /// </summary>
        public void DeleteTimer()
        {
            PluginContext.Log.Info("Delete backup timer ");
            if (timerCheck != null)
            {
                // Disposing stops further ticks, and clearing the field lets a later SetTimer
                // create a fresh timer.
                timerCheck.Dispose();
                timerCheck = null;
            }
        }

    }
}
