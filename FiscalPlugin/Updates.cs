/*
 * Keeps the plugin up to date from an update server. A timer posts the running plugin and host
 * versions and reads back the newest version and a package path. When that version is newer than
 * both the running assembly and the last package fetched, it clears the Update folder, downloads
 * Updater.exe and then the package, and unzips it there. StartUpdateProcess launches Updater.exe
 * elevated with the plugin folder as argument, but only after all three steps succeeded. Paths,
 * the HttpClient, the server version and the package path are static and shared, while progress
 * flags live on the instance.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Resto.Front.Api;

namespace FiscalPlugin
{
    /// <summary>
    /// Sent as the JSON body of the version check; its public fields become members, and
    /// productName always carries RRO.
    /// </summary>
    public class UpdateRequest
    {
        public string iikoVersion;
        public string currentPluginVersion;
        public string name;
        public string productName = "RRO";
        public int CRMID;
    }

    /// <summary>
    /// Parsed from the version-check reply; partUriForUpdate is both the relative path downloaded
    /// and the local file name of the package.
    /// </summary>
    public class UpdateResponse
    {
        public string partUriForUpdate;
        public bool isUpdate;
        public string newPluginVersion;
        public string message;
    }

    public class Updater
    {
        /// <summary>
        /// Static initializers run in textual order, so this must stay above the two paths built
        /// from it; if moved below, they would combine a null path and the type initializer would
        /// fail.
        /// </summary>
        private static string pathToPrroFolder = GetPluginFolder();
        private static string pathToPrroUpdateFolder = Path.Combine(pathToPrroFolder, "Update");

        private static string updateUrl = "https://updates.example:8990/Update/";

        /// <summary>
        /// Set by DoRequestCheckVersion and read by DownloadUpdateFile and UnZipUpdateFiles, so a
        /// check must succeed before those run.
        /// </summary>
        private static string updatePartPathUri;
        private static string updaterFile = "Updater.exe";
        private static string updaterExePath = Path.Combine(pathToPrroUpdateFolder, updaterFile);
        private static Version pluginVersionOnServer;
        private static Version nowDownloadedVersion;
        private static Version pluginVersion = Assembly.GetExecutingAssembly().GetName().Version;
        private static Version iikoVersion = new Version();
        /// <summary>
        /// One client is shared by every Updater, and each constructor sets its base address,
        /// headers and timeout again. HttpClient accepts such changes only before its first
        /// request.
        /// </summary>
        private static HttpClient client = new HttpClient();
        private bool needUpdate;
        private bool successCheckVersion;
        private bool updateDownloaded;
        private bool updaterDownloaded;
        private bool downloadingInProgress;
        private bool unzipSuccess;

        Timer timer;

        public Updater()
        {
            // If the host version cannot be parsed, checkUpdatePossible stays false, and every
            // timer tick and isNeedUpdate stop early.
            if (Version.TryParse(PluginContext.Integration.GetApplicationVersion(), out iikoVersion))
            {
                PluginContext.Log.Info("Success parse iikoFront version");
                checkUpdatePossible = true;
            }
            else
            {
                checkUpdatePossible = false;
                needUpdate = false;
                PluginContext.Log.Warn("Can`t parse iikoFront version");
            }
            client.BaseAddress = new Uri(updateUrl);
            // Add an Accept header for JSON format.
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The 30-minute timeout covers every request on the shared client, including the file
            // downloads.
            client.Timeout = TimeSpan.FromMinutes(30);
        }

        bool checkUpdatePossible = true;
        bool nextTryLoadPossible = true;

        public async Task<Version> CheckVersionFromServerAsync()
        {
            try
            {
                // Task.Run unwraps the async lambda, so any exception from DoRequestCheckVersion
                // surfaces at this await and is turned into null below. Examples are a non-200
                // reply or an unparsable version.
                return await Task<Version>.Run(() =>
                {
                    var restaurant = PluginContext.Operations.GetHostRestaurant();
                    PluginContext.Log.Info("Check update");
                    var body = new UpdateRequest
                    {
                        currentPluginVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                        iikoVersion = PluginContext.Integration.GetApplicationVersion().ToString(),
                        name = restaurant.CompanyName,
                    };
                    return DoRequestCheckVersion(body);
                });
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info("Check update ecxeption " + ex.Message);
                return null;
            }
        }

        public void StartUpdateProcess()
        {
            if (unzipSuccess == false || updaterDownloaded == false || updateDownloaded == false)
            {
                PluginContext.Log.Info("Start update process not possible");
                return;
            }
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(updaterExePath);
                startInfo.UseShellExecute = true;
                // With shell execution, the runas verb asks for elevation; the updater receives
                // the plugin folder as its only argument.
                startInfo.Verb = "runas";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.Arguments = pathToPrroFolder;
                PluginContext.Log.Info("Start update process " + updaterExePath + " with args " + pathToPrroFolder);
                var process = Process.Start(startInfo);
                if (process == null)
                {
                    PluginContext.Log.Info("Process empty...");
                }
            }
            catch (Win32Exception ex)
            {
                // 1223 is the Windows cancelled error, raised when the user declines the elevation
                // prompt. Other Win32 errors are only logged, and non-Win32 exceptions propagate.
                if (ex.NativeErrorCode == 1223)
                {
                    PluginContext.Log.Warn("User not confirmed updater start");
                }
                else
                {
                    PluginContext.Log.Warn(ex.Message);
                }
            }
        }

        async Task DeleteUpdateFiles()
        {
            await Task.Run(() =>
            {
                try
                {
                    // Delete failures are only logged, so leftover files stay.
                    // ZipFile.ExtractToDirectory then throws when an entry already exists, leaving
                    // unzipSuccess false.
                    if (Directory.Exists(pathToPrroUpdateFolder))
                        Directory.Delete(pathToPrroUpdateFolder, true);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Info("Delete folder " + pathToPrroUpdateFolder + " exception " + ex.Message);
                }
            });
        }

        public bool isNeedUpdate()
        {
            if (checkUpdatePossible == false)
                return false;
            try
            {
                // Before any successful check the server version is null, and this comparison is
                // false.
                return pluginVersionOnServer > pluginVersion;
            }
            catch
            {
                PluginContext.Log.Info("isNeedUpdate exception");
                return false;
            }
        }

        /// <summary>
        /// By default the first tick comes after 5 s and then every 3,600,000 ms, logged as 5 and
        /// 3600 seconds. A second call while a timer exists does nothing, so DeleteTimer must run
        /// first.
        /// </summary>
        public void SetTimer(int period = 1 * 60 * 60 * 1000, int firstStart = 5000)
        {
            if (timer == null)
            {
                PluginContext.Log.Info(String.Format("Setupdate timer: start {0} sec, repeat {1} sec", firstStart / 1000, period / 1000));
                // Ticks can overlap, because the timer fires on schedule without waiting for this
                // async callback; downloadingInProgress keeps a second download from starting.
                timer = new Timer(async (state) =>
            {
                Version lastRequestVersion;
                if (checkUpdatePossible)
                {
                    lastRequestVersion = await CheckVersionFromServerAsync();
                    successCheckVersion = true;
                }
                else
                {
                    PluginContext.Log.Info("Update not possible");
                    return;
                }
                if (lastRequestVersion == null)
                {
                    PluginContext.Log.Info("Unknown version on server, abort");
                    return;
                }
                if (lastRequestVersion <= pluginVersion || (nowDownloadedVersion != null && lastRequestVersion <= nowDownloadedVersion))
                {
                    PluginContext.Log.Info(string.Format("No need update download, version on server: {0}, current: {1}, already downloaded {2}",
                        lastRequestVersion, pluginVersion, nowDownloadedVersion));
                    return;
                }
                if (downloadingInProgress)
                {
                    PluginContext.Log.Info("Previous downloading in process");
                    return;
                }
                if (successCheckVersion && lastRequestVersion > pluginVersion)
                {
                    // The folder is emptied first, and the package is fetched only if the updater
                    // arrived. nowDownloadedVersion is recorded only for a completed package, so a
                    // failed download is retried on the next tick.
                    await DeleteUpdateFiles();
                    downloadingInProgress = true;
                    updaterDownloaded = await DownloadUpdater();
                    if (updaterDownloaded)
                    {
                        updateDownloaded = await DownloadUpdateFile(updatePartPathUri);
                        if (updateDownloaded) nowDownloadedVersion = lastRequestVersion;
                    }

                    downloadingInProgress = false;
                    if (updateDownloaded)
                    {
                        // Unzipping happens after the in-progress flag is cleared, and the
                        // notification is shown only when it succeeds.
                        await UnZipUpdateFiles();
                        if (unzipSuccess)
                            PluginContext.Operations.AddNotificationMessage("Оновлення пРРО завантажено, очікує перезапуску iikoFront для застосування", "пРРО", null);
                    }

                }
                else
                {
                    downloadingInProgress = false;
                    PluginContext.Log.Info("Check version for update failed");
                }
            }, this, firstStart, period);
            }
        }

        public void DeleteTimer()
        {
            PluginContext.Log.Info("Delete update timer");
            if (timer != null)
            {
                // Disposing stops further ticks, and clearing the field lets SetTimer create a new
                // timer.
                timer.Dispose();
                timer = null;
            }
        }

        static string GetPluginFolder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        async Task<Version> DoRequestCheckVersion(UpdateRequest requestBody)
        {
            var serializer = new JavaScriptSerializer();
            var jsonBody = serializer.Serialize(requestBody);
            PluginContext.Log.Info(jsonBody);
            var response = await client.PostAsync(updateUrl, new StringContent(jsonBody, Encoding.UTF8, "application/json"));

            if (response.StatusCode != HttpStatusCode.OK)
            {
                // A non-200 reply throws with the server's body as message, which
                // CheckVersionFromServerAsync turns into null.
                throw (new Exception(await response.Content.ReadAsStringAsync()));
            }
            var jsonResponseStr = await response.Content.ReadAsStringAsync();
            var jsonResponse = new JavaScriptSerializer().Deserialize<UpdateResponse>(jsonResponseStr);
            // The package path is stored before the version is validated, so it changes even when
            // this check then throws.
            updatePartPathUri = jsonResponse.partUriForUpdate;
            PluginContext.Log.Info(jsonResponseStr);
            Version result = jsonResponse.newPluginVersion.GetVersionFromString();
            if (result == null)
            {
                throw new Exception("Version from server is null");
            }
            else
            {
                pluginVersionOnServer = result;
                return result;
            }
        }

        async Task<bool> DownloadUpdater()
        {
            try
            {
                PluginContext.Log.Info("Try download Updater...");
                HttpResponseMessage response = await client.GetAsync(updaterFile);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    PluginContext.Log.Info("Error download Updater " + response.Content.ReadAsStringAsync().Result);
                    return false;
                }

                if (!Directory.Exists(pathToPrroUpdateFolder))
                {
                    Directory.CreateDirectory(pathToPrroUpdateFolder);
                }
                FileStream fileStream = null;
                try
                {
                    fileStream = new FileStream(Path.Combine(pathToPrroUpdateFolder, updaterFile), FileMode.Create, FileAccess.Write, FileShare.None);
                    // ContinueWith closes the file whether the copy succeeded or not, then
                    // GetResult rethrows any copy failure so the catch below still sees it.
                    await response.Content.CopyToAsync(fileStream).ContinueWith(copyTask => { fileStream.Close(); copyTask.GetAwaiter().GetResult(); });
                    updaterDownloaded = true;
                }
                catch
                {
                    // Write failures close the stream and are rethrown to the outer catch, which
                    // logs them and returns false.
                    if (fileStream != null) fileStream.Close();
                    PluginContext.Log.Info("Error write plugin update on disk");
                    throw;
                }
                PluginContext.Log.Info("Download Updater success");
                return true;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info("Download Updater exception " + ex.Message);
                return false;
            }
        }

        async Task<bool> DownloadUpdateFile(string fileName)
        {
            try
            {
                PluginContext.Log.Info("Try download " + fileName + "...");
                HttpResponseMessage response = await client.GetAsync(fileName);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    PluginContext.Log.Info("Error download " + fileName + " " + response.Content.ReadAsStringAsync().Result);
                    return false;
                }

                if (!Directory.Exists(pathToPrroUpdateFolder))
                {
                    Directory.CreateDirectory(pathToPrroUpdateFolder);
                }
                FileStream fileStream = null;
                try
                {
                    // The download uses the fileName argument but the local file uses the
                    // updatePartPathUri field; the timer passes the field, so both name the same
                    // package.
                    fileStream = new FileStream(Path.Combine(pathToPrroUpdateFolder, updatePartPathUri), FileMode.Create, FileAccess.Write, FileShare.None);
                    await response.Content.CopyToAsync(fileStream).ContinueWith(copyTask => { fileStream.Close(); copyTask.GetAwaiter().GetResult(); });
                    updateDownloaded = true;
                }
                catch
                {
                    if (fileStream != null) fileStream.Close();
                    PluginContext.Log.Info("Error write plugin update on disk");
                    throw;
                }
                PluginContext.Log.Info("Download success " + fileName);
                return true;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info("DownloadFile exception " + ex.Message);
                return false;
            }
        }

        async Task UnZipUpdateFiles()
        {
            try
            {
                PluginContext.Log.Info("Start unzip...");
                await Task.Run(() =>
                {
                    if (!Directory.Exists(pathToPrroUpdateFolder))
                    {
                        Directory.CreateDirectory(pathToPrroUpdateFolder);
                    }

                    // The archive is extracted into the folder that holds it, next to Updater.exe;
                    // any failure sets unzipSuccess false and is only logged.
                    ZipFile.ExtractToDirectory(Path.Combine(pathToPrroUpdateFolder, updatePartPathUri), pathToPrroUpdateFolder);
                });
                unzipSuccess = true;
                PluginContext.Log.Info("Unzip done");
            }
            catch (Exception ex)
            {
                unzipSuccess = false;
                PluginContext.Log.Info("Unzip exception " + ex.Message);
            }
        }

    }

    public static class UpdaterStringExtension
    {
        public static Version GetVersionFromString(this string inputString)
        {
            if (String.IsNullOrWhiteSpace(inputString))
                return null;
            else
                return new Version(inputString);
        }
    }
}
