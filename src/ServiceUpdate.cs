/*
 * Runs as a Windows service that keeps a local soft-key service running and updates it and a
 * separate license service from remote platforms. OnStart reads the port and proxy settings and
 * starts one worker thread on UpdateWork; OnStop clears mIsWorking and keeps interrupting that
 * thread until it sets mThreadStopped. The worker first waits until the soft-key service is
 * installed and started. It then loops: it gets a terminal code from the local soft-key server,
 * asks one platform and then the other for a version, and compares that with the local file
 * version. When the remote build is newer, it downloads and unpacks a zip, moves the old files
 * aside after stopping or killing their processes, copies the new files in and restarts the
 * service. Checks run on the first pass and otherwise only between 00:00 and 04:59, with 15- or
 * 60-minute sleeps between passes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace WelviFen
{
    /// <summary>
    /// Service host whose whole job is done on the worker thread; the service-control callbacks
    /// only configure it, start it and stop it.
    /// </summary>
    public class ServiceUpdate : ServiceBase
    {
        /// <summary>
        /// Worker thread created in OnStart; OnStop treats null as meaning no worker was ever
        /// started.
        /// </summary>
        Thread mThread = null;
        /// <summary>
        /// Shared stop flag, written by OnStart and OnStop and read by the worker; volatile so the
        /// worker sees the change between its long steps, where it checks the flag before each
        /// stage.
        /// </summary>
        volatile bool mIsWorking = false;

        /// <summary>
        /// Proxy address read from config in OnStart; when empty, GetRemoteVersion and DownloadFile
        /// leave each request's proxy setting as it is.
        /// </summary>
        private static string mProxyServer = string.Empty;
        /// <summary>
        /// Port of the local soft-key server queried by GetSoftKeyHostCode; OnStart replaces this
        /// default only with a configured value above 10000.
        /// </summary>
        private static int mServerPort = 11108;
        /// <summary>
        /// Set when Log\Debug.do exists; it turns on request and response logging, 15-minute
        /// sleeps, and a license check on the first pass even outside the night window.
        /// </summary>
        private static bool mIsTest = false;

        /// <summary>
        /// Installed name of the soft-key service that the worker waits for, stops, installs and
        /// starts.
        /// </summary>
        private readonly string SOFTKEY_SERVICE_NAME = "EVMETORKeyService";
        /// <summary>
        /// Executable that is version-checked, installed by StartService, and matched against
        /// running processes in BackupFile.
        /// </summary>
        private readonly string SOFTKEY_SERVICE_EXE = "EVMETORKeyService.exe";
        /// <summary>
        /// Second executable of the soft-key package; an update needs it in the package and
        /// BackupFile kills and moves it.
        /// </summary>
        private readonly string SOFTKEY_SERVER_EXE = "Server.exe";

        /// <summary>
        /// Installed name of the license service; its executable path is read from the registry,
        /// not from this directory.
        /// </summary>
        private readonly string LicenseService_NAME = "EVMETORLicenseService";
        /// <summary>
        /// License package file; the package must contain it, and BackupLicenseFile kills and moves
        /// it.
        /// </summary>
        private readonly string LicenseService_Config_EXE = "ServiceConfig.exe";
        /// <summary>
        /// Main license service executable; the package must contain it, and BackupLicenseFile
        /// kills and moves it.
        /// </summary>
        private readonly string LicenseService_Server_EXE = "LicenseService.exe";

        /// <summary>
        /// Sent as the Content field in GetRemoteVersion so the platform knows the version request
        /// is for the soft-key package.
        /// </summary>
        private readonly string UPDATE_HQKEYFILE = "WelviFen";
        /// <summary>
        /// Sent as the Content field in GetRemoteVersion so the platform knows the version request
        /// is for the license package.
        /// </summary>
        private readonly string UPDATE_BSLICENSE = "EVMETORLicenseUpdate";

        // 上海平台
        private readonly string PlatformFileUrl4 = "http://sk4.platform.example:8468";
        // 成都平台
        private readonly string PlatformFileUrl5 = "http://sk5.platform.example:8468";

        /// <summary>
        /// Set by the worker as its last act; OnStop spins until it turns true.
        /// </summary>
        volatile bool mThreadStopped = false;

        public ServiceUpdate()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Creates the Log and Upgrade folders before the worker starts, because downloads, temp
        /// files and backups all go under Upgrade. Any exception while reading settings is only
        /// logged, and the worker still starts with the defaults.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                string strLog = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                if (!System.IO.Directory.Exists(strLog))
                    System.IO.Directory.CreateDirectory(strLog);

                string strUpgrade = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Upgrade");
                if (!System.IO.Directory.Exists(strUpgrade))
                    System.IO.Directory.CreateDirectory(strUpgrade);

                // IntParse turns bad text into 0, so for example "abc" or "9000" leaves the port
                // at 11108 and only a value such as "12000" replaces it.
                string strServerPort = GetConfigValue("ServerPort", "11108");
                int nServerPort = IntParse(strServerPort);

                if (nServerPort > 10000)
                    mServerPort = nServerPort;

                mProxyServer = GetConfigValue("ProxyServer", "").Trim();

                // The presence of this marker file decides test mode for the whole run; its
                // contents are not read.
                mIsTest = System.IO.File.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "Debug.do"));

            }
            catch (Exception ex)
            {
                GLog.WriteLog(ex.ToString());
            }

            // Both flags are set before Start so the new thread never sees a stale stop request
            // from an earlier stop.
            mIsWorking = true;
            mThreadStopped = false;

            mThread = new Thread(new ThreadStart(UpdateWork));
            mThread.Start();
        }

        /// <summary>
        /// Returns only after the worker has set mThreadStopped. Interrupt throws
        /// ThreadInterruptedException inside Thread.Sleep, the worker's empty catch blocks swallow
        /// it, and the worker then reaches an mIsWorking check. Interrupt is repeated because the
        /// worker may be busy in network or file work rather than sleeping when the first call
        /// lands.
        /// </summary>
        protected override void OnStop()
        {
            if (mThread != null)
            {
                mIsWorking = false;

                while (!mThreadStopped)
                {
                    try
                    {
                        mThread.Interrupt();
                    }
                    catch
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Worker loop. Phase one waits for the soft-key service to exist. Phase two repeats the
        /// soft-key update, then the license update, then decides how long to sleep. Leaving either
        /// loop through a break or a cleared mIsWorking always ends at mThreadStopped = true.
        /// </summary>
        private void UpdateWork()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory;

            // True on the first pass, so the soft-key check runs at once whatever the hour; later
            // it is true only after a failed pass inside the night window.
            bool bCheckNow = true;
            // Cached across passes and fetched again whenever it is blank, for example after the
            // local server was unreachable or after a failed pass in the window clears it.
            string terminalCode = string.Empty;
            string remoteVersion = string.Empty;
            string localFileVersion = string.Empty;

            GLog.WriteLog("WelviFen 工作中......");

            GLog.WriteLog("WelviFen 软锁服务端口号：" + mServerPort.ToString());

            // 启动服务
            while (mIsWorking)
            {
                try
                {
                    // A ThreadInterruptedException from OnStop lands here and is ignored, so the
                    // loop condition then sees mIsWorking false.
                    Thread.Sleep(10000);
                }
                catch
                {

                }

                try
                {
                    if (ServiceIsExisted(SOFTKEY_SERVICE_NAME))
                    {
                        if (!ServiceIsRunning(SOFTKEY_SERVICE_NAME))
                        {
                            if (ServiceStart(SOFTKEY_SERVICE_NAME))
                            {
                                GLog.WriteLog("WelviFen 开启服务: " + SOFTKEY_SERVICE_NAME);
                            }
                        }

                        break;
                    }

                }
                catch
                {
                }
            }

            // bUpdateHqkey and bUpdateLicense record whether each update block ran without an
            // exception this pass. bHqkeyUpdated persists across passes so the soft-key package is
            // handled at most once per window.
            bool bUpdateHqkey = false;
            bool bUpdateLicense = false;
            bool bHqkeyUpdated = false;

            while (mIsWorking)
            {
                // Reset each pass; each is set true only at the end of its own try block, so any
                // exception inside that block leaves it false.
                bUpdateHqkey = false;

                bUpdateLicense = false;

                // Empty on failure; the version request then carries an empty TerminalCode and the
                // fetch is retried next pass.
                if (string.IsNullOrWhiteSpace(terminalCode))
                {
                    terminalCode = GetSoftKeyHostCode();
                }

                // 升级硬件密匙
                try
                {
                    // Hours 0 to 4 inclusive, so the window is 00:00 to 04:59 local time.
                    if (bCheckNow || ((DateTime.Now.Hour >= 0) && (DateTime.Now.Hour <= 4)))
                    {
                        if (!bHqkeyUpdated)
                        {
                            remoteVersion = string.Empty;
                            // Both values are cleared so a failed lookup this pass cannot reuse a
                            // version from an earlier pass.
                            localFileVersion = string.Empty;

                            // When the executable is missing, localFileVersion stays empty. It
                            // then splits into one element, so CompareVersion treats any
                            // well-formed remote version as newer and installs the package.
                            string checkFile = Path.Combine(path, SOFTKEY_SERVICE_EXE);
                            if (File.Exists(checkFile))
                            {
                                FileVersionInfo localfile = FileVersionInfo.GetVersionInfo(checkFile);
                                localFileVersion = $"{localfile.FileMajorPart}.{localfile.FileMinorPart}.{localfile.FileBuildPart}.{localfile.FilePrivatePart}";
                            }

                            GLog.WriteLog("软锁服务检查升级，获取版本信息");

                            // The second platform is tried only when the first gives no version;
                            // url keeps whichever platform answered, so the zip is downloaded from
                            // that same platform.
                            var url = PlatformFileUrl5;
                            var resmsg = GetRemoteVersion(url, UPDATE_HQKEYFILE, terminalCode);
                            // The platform's content is newline-separated: line one is the version
                            // and line two the zip file name, and at least three lines are
                            // required. With fewer lines, remoteVersion stays empty and
                            // CompareVersion returns false, so msg[1] is never read.
                            string[] msg = resmsg.Split('\n');
                            if (msg.Length >= 3)
                            {
                                remoteVersion = msg[0].Trim();
                                GLog.WriteLog("软锁服务 本地版本信息：" + localFileVersion);
                                GLog.WriteLog("软锁服务 新的版本信息：" + msg[0].Trim());
                            }

                            if (string.IsNullOrWhiteSpace(remoteVersion))
                            {
                                url = PlatformFileUrl4;
                                resmsg = GetRemoteVersion(url, UPDATE_HQKEYFILE, terminalCode);
                                msg = resmsg.Split('\n');
                                if (msg.Length >= 3)
                                {
                                    remoteVersion = msg[0].Trim();
                                    GLog.WriteLog("软锁服务 本地版本信息：" + localFileVersion);
                                    GLog.WriteLog("软锁服务 新的版本信息：" + msg[0].Trim());
                                }
                            }

                            // Break leaves the outer loop and ends the thread, so a stop request
                            // skips the download.
                            if (!mIsWorking)
                                break;

                            // True only when the remote version is strictly newer; see
                            // CompareVersion.
                            if (CompareVersion(remoteVersion, localFileVersion))
                            {
                                // Leftovers from an earlier attempt are removed so the extraction
                                // cannot mix old and new files.
                                string updatePath = Path.Combine(path, "Upgrade\\SoftKeyUpdate");
                                string updateZip = Path.Combine(path, "Upgrade\\SoftKeyUpdate.zip");

                                if (File.Exists(updateZip))
                                    File.Delete(updateZip);

                                if (Directory.Exists(updatePath))
                                    Directory.Delete(updatePath, true);

                                // 下载更新
                                DownloadFile(url, msg[1].Trim(), updateZip);

                                if (!mIsWorking)
                                    break;

                                if (File.Exists(updateZip))
                                {
                                    ICSharpCode.SharpZipLib.Zip.FastZip unzip = new ICSharpCode.SharpZipLib.Zip.FastZip();
                                    // The empty filter makes FastZip extract every entry.
                                    unzip.ExtractZip(updateZip, updatePath, "");
                                }

                                if (!mIsWorking)
                                    break;

                                // Files are replaced only when all three key files are in the
                                // package; otherwise bHqkeyUpdated stays false and the next pass
                                // in the window downloads again.
                                if (File.Exists(Path.Combine(updatePath, SOFTKEY_SERVICE_EXE)) &&
                                    File.Exists(Path.Combine(updatePath, SOFTKEY_SERVER_EXE)) &&
                                    File.Exists(Path.Combine(updatePath, "Server.BLL.dll")))
                                {
                                    // 备份文件
                                    BackupFile();
                                    // 更新文件
                                    DirectoryCopy(updatePath, path, true, true, false);

                                    try
                                    {
                                        // The YunGuanJiaInstaller folder is copied on its own with
                                        // yunguanjia true so its SharpZipLib copy is included.
                                        // When the package has no such folder, DirectoryCopy
                                        // throws DirectoryNotFoundException, which is only logged
                                        // here.
                                        DirectoryCopy(Path.Combine(updatePath, "YunGuanJiaInstaller"),
                                                      Path.Combine(path, "YunGuanJiaInstaller"), true, true, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        GLog.WriteLog("云管家更新异常：" + ex.ToString());
                                    }

                                    // 安装程序
                                    StartService();

                                    bHqkeyUpdated = true;
                                }

                            }
                            else
                            {
                                // A version was received but is not newer, so the check counts as
                                // done; an empty version, meaning both platforms failed, leaves
                                // the flag false so the check is retried.
                                if (!string.IsNullOrWhiteSpace(remoteVersion))
                                {
                                    // 不用更新
                                    bHqkeyUpdated = true;
                                }
                            }
                        }

                    }
                    else
                    {
                        // Outside the window the flag is cleared so the next night window checks
                        // again.
                        bHqkeyUpdated = false;
                    }
                    bUpdateHqkey = true;
                }
                catch (Exception ex)
                {
                    GLog.WriteLog("WelviFen 异常：" + ex.ToString());
                }

                // 升级许可服务
                try
                {

                    // Unlike the soft-key check, the first pass runs this outside the window only
                    // in test mode. There is no done-flag here, so every pass inside the window
                    // checks again, and CompareVersion keeps an already updated build from
                    // reinstalling.
                    if ((mIsTest && bCheckNow) || ((DateTime.Now.Hour >= 0) && (DateTime.Now.Hour <= 4)))
                    {
                        remoteVersion = string.Empty;
                        localFileVersion = string.Empty;

                        if (ServiceIsExisted(LicenseService_NAME))
                        {

                            // The license service may be installed anywhere; its folder comes from
                            // the service's ImagePath value, with surrounding quotes trimmed
                            // below.
                            string imagepath = SIRegEditor.GetRegistryKey(@"HKEY_LOCAL_MACHINE\SYSTEM\ControlSet001\Services\EVMETORLicenseService", "ImagePath", string.Empty);

                            if (!string.IsNullOrWhiteSpace(imagepath))
                            {
                                string workPath = null;

                                imagepath = imagepath.Trim(new char[] { '\"' });
                                localFileVersion = "1.0.0.0";

                                try
                                {
                                    // An invalid path makes FileInfo throw, which leaves workPath
                                    // null and skips the whole license check below.
                                    workPath = new FileInfo(imagepath).DirectoryName;

                                    if (File.Exists(imagepath))
                                    {
                                        FileVersionInfo localfile = FileVersionInfo.GetVersionInfo(imagepath);
                                        localFileVersion = $"{localfile.FileMajorPart}.{localfile.FileMinorPart}.{localfile.FileBuildPart}.{localfile.FilePrivatePart}";
                                    }
                                }
                                catch
                                {

                                }

                                GLog.WriteLog("许可服务检查升级，获取版本信息");

                                if (!string.IsNullOrWhiteSpace(workPath))
                                {
                                    var url = PlatformFileUrl5;
                                    var resmsg = GetRemoteVersion(url, UPDATE_BSLICENSE, terminalCode);
                                    string[] msg = resmsg.Split('\n');
                                    if (msg.Length >= 3)
                                    {
                                        remoteVersion = msg[0].Trim();
                                        GLog.WriteLog("许可服务 本地版本信息：" + localFileVersion);
                                        GLog.WriteLog("许可服务 新的版本信息：" + msg[0].Trim());
                                    }

                                    if (string.IsNullOrWhiteSpace(remoteVersion))
                                    {
                                        url = PlatformFileUrl4;
                                        resmsg = GetRemoteVersion(url, UPDATE_BSLICENSE, terminalCode);
                                        msg = resmsg.Split('\n');
                                        if (msg.Length >= 3)
                                        {
                                            remoteVersion = msg[0].Trim();
                                            GLog.WriteLog("许可服务 本地版本信息：" + localFileVersion);
                                            GLog.WriteLog("许可服务 新的版本信息：" + msg[0].Trim());
                                        }
                                    }

                                    // The same download-and-unpack steps as the soft-key update,
                                    // but the files go into the license service's own folder, not
                                    // this directory.
                                    if (CompareVersion(remoteVersion, localFileVersion))
                                    {
                                        string updateZip = Path.Combine(path, "Upgrade\\LicenseServiceUpdate.zip");
                                        string updatePath = Path.Combine(path, "Upgrade\\LicenseServiceUpdate");

                                        if (File.Exists(updateZip))
                                            File.Delete(updateZip);

                                        if (Directory.Exists(updatePath))
                                            Directory.Delete(updatePath, true);


                                        // 下载更新
                                        DownloadFile(url, msg[1].Trim(), updateZip);

                                        if (!mIsWorking)
                                            break;

                                        if (File.Exists(updateZip))
                                        {
                                            ICSharpCode.SharpZipLib.Zip.FastZip unzip = new ICSharpCode.SharpZipLib.Zip.FastZip();
                                            unzip.ExtractZip(updateZip, updatePath, "");
                                        }

                                        if (!mIsWorking)
                                            break;

                                        // Both executables must be in the package before anything
                                        // in the license folder is touched.
                                        if (File.Exists(Path.Combine(updatePath, LicenseService_Config_EXE)) &&
                                            File.Exists(Path.Combine(updatePath, LicenseService_Server_EXE)))
                                        {
                                            // 备份文件
                                            bool bBackedUp = BackupLicenseFile(workPath);
                                            if (bBackedUp)
                                            {
                                                try
                                                {
                                                    // The zip is kept in the service folder. The delete
                                                    // comes first because File.Move fails when the
                                                    // target exists, and File.Delete does not throw for
                                                    // a missing file.
                                                    File.Delete(Path.Combine(workPath, "LicenseServiceUpdate.zip"));
                                                    File.Move(updateZip, Path.Combine(workPath, "LicenseServiceUpdate.zip"));

                                                    DirectoryInfo TheFolder = new DirectoryInfo(updatePath);
                                                    //遍历文件
                                                    foreach (FileInfo NextFile in TheFolder.GetFiles("*.*"))
                                                    {
                                                        GLog.WriteLog("许可服务 更新： " + Path.Combine(workPath, NextFile.Name));
                                                        File.Delete(Path.Combine(workPath, NextFile.Name));
                                                        File.Move(Path.Combine(updatePath, NextFile.Name), Path.Combine(workPath, NextFile.Name));
                                                    }

                                                }
                                                catch (Exception ex)
                                                {
                                                    GLog.WriteLog("许可服务备份 异常" + ex.ToString());
                                                }
                                            }

                                            // 安装程序
                                            if (ServiceIsExisted(LicenseService_NAME))
                                            {
                                                if (!ServiceIsRunning(LicenseService_NAME))
                                                {
                                                    if (ServiceStart(LicenseService_NAME))
                                                    {
                                                        GLog.WriteLog("开启许可服务");
                                                    }
                                                }
                                            }
                                        }

                                    }

                                }
                            }

                        }
                    }

                    // Reached whenever the block finished without an exception, including when
                    // nothing needed checking.
                    bUpdateLicense = true;
                }
                catch (Exception ex)
                {
                    GLog.WriteLog("WelviFen 异常：" + ex.ToString());
                }

                // After a clean pass, later checks rely only on the hour window. After a failure
                // inside the window, bCheckNow becomes true and the terminal code is cleared, so
                // the next pass retries sooner with a fresh code. After a failure outside the
                // window, nothing is retried until the window.
                if (bUpdateHqkey && bUpdateLicense)
                {
                    bCheckNow = false;
                }
                else 
                {
                    if ((DateTime.Now.Hour >= 0) && (DateTime.Now.Hour <= 4))
                    {
                        bCheckNow = true;
                        terminalCode = string.Empty;
                    }
                    else {

                        bCheckNow = false;
                    }
                }

                try
                {
                    // Example: a failure at 02:10 sets bCheckNow, so the thread sleeps 15 minutes
                    // and retries at about 02:25. A clean pass sleeps 60 minutes, and in test mode
                    // every pass sleeps 15 minutes.
                    if (mIsTest || bCheckNow)
                    {
                        if (mIsTest)
                        {
                            GLog.WriteLog("WelviFen Sleep 15 分钟");
                        }

                        Thread.Sleep(1000 * 60 * 15);
                    }
                    else
                    {
                        Thread.Sleep(1000 * 60 * 60);
                    }
                }
                catch
                {

                }
            }

            // Must be the last flag write, since OnStop waits for it before returning.
            mThreadStopped = true;

            GLog.WriteLog("WelviFen 结束\r\n\r\n\r\n");

        }

        /// <summary>
        /// Posts a fixed JSON envelope to the local soft-key server on mServerPort and returns
        /// Data.Content when Code is 0. A network error, a non-zero code or JSON that does not
        /// parse all give an empty string. The body is plain ASCII, so its character count also
        /// serves as ContentLength.
        /// </summary>
        private string GetSoftKeyHostCode()
        {
            string url = "http://127.0.0.1:" + mServerPort + "/Actions/SoftKeyHostCode";
            string result = string.Empty;

            string jsonReq = "{";
            jsonReq += "\"Version\":\"1.0.0.0\",";
            jsonReq += "\"Code\":\"\",";
            jsonReq += "\"Data\":{\"Content\":\"\"}";
            jsonReq += "}";

            try
            {
                WebRequest request = WebRequest.Create(url);
                request.Timeout = 10000;
                request.Method = "Post";
                request.ContentType = "application/json;charset=utf-8";
                request.ContentLength = jsonReq.Length;
                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(jsonReq);
                    writer.Flush();

                    // 发送请求并获取返回值. （获取API的返回值)
                    WebResponse response = request.GetResponse();

                    using (Stream responseStream = response.GetResponseStream())
                    {
                        using (StreamReader rdr = new StreamReader(responseStream, Encoding.UTF8))
                        {
                            result = rdr.ReadToEnd();
                        }
                    }
                }

                try
                {
                    // Any parse or shape error is swallowed, and the method falls through to
                    // return an empty string.
                    Response<Default> respMsg = JSONStringToObject<Response<Default>>(result);
                    if (respMsg.Code == 0)
                    {
                        return respMsg.Data.Content;
                    }
                }
                catch
                {

                }
            }
            catch (Exception ex)
            {
                GLog.WriteLog("请求 " + url + " 失败：" + ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Posts the package flag and terminal code to the platform's GetVersion API, with Code set
        /// to x64 or x86 by operating-system bitness. It returns Data.Content, the
        /// newline-separated text that UpdateWork splits, or an empty string on any failure, which
        /// makes UpdateWork try the other platform.
        /// </summary>
        private string GetRemoteVersion(string url, string updateFlag, string terminalCode)
        {
            string runtimeCode = Environment.Is64BitOperatingSystem ? "x64" : "x86";

            string webUrl = url + "/api/Values/GetVersion";
            string result = string.Empty;

            string jsonReq = "{";
            jsonReq += "\"Version\":\"1.0.0.0\",";
            jsonReq += "\"Code\":\"" + runtimeCode + "\",";
            jsonReq += "\"Data\":{\"Content\":\"" + updateFlag + "\",\"TerminalCode\":\"" + terminalCode + "\"}";
            jsonReq += "}";

            try
            {
                GLog.WriteLog("请求： " + webUrl);
                if (mIsTest)
                {
                    GLog.WriteLog("请求： " + jsonReq);
                }

                WebRequest request = WebRequest.Create(webUrl);

                // A proxy string that WebProxy rejects is ignored, and the request then goes out
                // with its existing proxy setting.
                if (!string.IsNullOrEmpty(mProxyServer))
                {
                    try
                    {
                        WebProxy proxy = new WebProxy(mProxyServer);
                        request.Proxy = proxy;
                    }
                    catch
                    {
                    }
                }

                // 15-second timeout, so an unreachable platform costs at most about that long
                // before the fallback is tried.
                request.Timeout = 15000;
                request.Method = "Post";
                request.ContentType = "application/json;charset=utf-8";
                request.ContentLength = jsonReq.Length;
                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(jsonReq);
                    writer.Flush();

                    // 发送请求并获取返回值. （获取API的返回值)
                    WebResponse response = request.GetResponse();

                    using (Stream responseStream = response.GetResponseStream())
                    {
                        using (StreamReader rdr = new StreamReader(responseStream, Encoding.UTF8))
                        {
                            result = rdr.ReadToEnd();
                        }
                    }
                }

                // Raw responses are logged only in test mode.
                try
                {
                    if (mIsTest)
                    {
                        GLog.WriteLog("返回： " + result);
                    }

                    Response<Default> respMsg = JSONStringToObject<Response<Default>>(result);
                    if (respMsg.Code == 0)
                    {
                        return respMsg.Data.Content;
                    }
                }
                catch
                {

                }
            }
            catch (Exception ex)
            {
                GLog.WriteLog("请求 " + webUrl + " 失败：" + ex.Message);
            }

            return string.Empty;
        }

        private bool CompareVersion(string remoteVersion, string localFileVersion)
        {
            string[] remote = remoteVersion.Split(new[] { '.' });
            string[] local = localFileVersion.Split(new[] { '.' });

            if (remote.Length == 4)
            {
                if (local.Length < 4)
                    return true;

                bool bUpdate = false;
                for (int i = 0; i < 4; i++)
                {

                    // The first part that differs decides: greater means update, smaller stops the
                    // loop with false, and equal parts move on to the next.
                    if (IntParse(remote[i]) > IntParse(local[i]))
                    {
                        bUpdate = true;
                        break;
                    }
                    else if (IntParse(remote[i]) < IntParse(local[i]))
                    {
                        break;
                    }

                }

                return bUpdate;
            }

            return false;
        }

        /// <summary>
        /// Downloads url/ZipFile/WebFileName into Upgrade\WebFileName.tmp in 8 KB chunks and
        /// renames it to updateZip only if the service is still working. A partial file therefore
        /// never appears under the final name. Every error is logged and swallowed, so callers
        /// detect failure by checking whether updateZip exists.
        /// </summary>
        private void DownloadFile(string url, string WebFileName, string updateZip)
        {
            try
            {
                
                string webUrl = url + "/ZipFile/" + WebFileName;

                GLog.WriteLog("DownloadFile 开始下载:" + webUrl);

                WebRequest request = WebRequest.Create(webUrl);

                if (!string.IsNullOrEmpty(mProxyServer))
                {
                    try
                    {
                        WebProxy proxy = new WebProxy(mProxyServer);
                        request.Proxy = proxy;
                    }
                    catch
                    {
                    }
                }

                request.Method = "Get";
                // 2,700,000 ms is 45 minutes, which allows large packages on slow links.
                request.Timeout = 2700000;

                WebResponse response = request.GetResponse();

                using (Stream httpSource = response.GetResponseStream())
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Upgrade");
                    string saveTempFile = Path.Combine(path, WebFileName + ".tmp");

                    if (File.Exists(saveTempFile))
                        File.Delete(saveTempFile);

                    using (System.IO.FileStream tmpSource = System.IO.File.Create(saveTempFile))
                    {
                        Byte[] buffer = new Byte[8192];
                        int bytesLen = 0;
                        while ((bytesLen = httpSource.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // A stop request ends the copy early; the truncated temp file is
                            // deleted below rather than renamed.
                            if (!mIsWorking)
                                break;

                            tmpSource.Write(buffer, 0, bytesLen);
                        }
                    }

                    // Deleted first because File.Move fails when the target already exists.
                    if (File.Exists(updateZip))
                        File.Delete(updateZip);

                    if (mIsWorking)
                    {
                        File.Move(saveTempFile, updateZip);
                    }
                    else
                    {
                        File.Delete(saveTempFile);
                    }

                }

                GLog.WriteLog("DownloadFile 下载完成.");

            }
            catch (Exception ex)
            {
                GLog.WriteLog("DownloadFile 下载失败:" + ex.ToString());
            }

        }

        /// <summary>
        /// Recreates Upgrade\Backup, so only the previous update's backup is ever kept. It then
        /// stops the soft-key service and kills any process whose executable path equals either
        /// soft-key executable. After a 5-second wait, it moves both executables, all top-level
        /// DLLs except SharpZipLib and the x86/x64 LibRequest.dll into the backup. An error while
        /// moving an executable skips the rest of the moves and is only logged, and the caller
        /// continues regardless.
        /// </summary>
        private void BackupFile()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory;

            string exeFile = Path.Combine(path, SOFTKEY_SERVER_EXE);
            string exeSVCFile = Path.Combine(path, SOFTKEY_SERVICE_EXE);

            string backup = Path.Combine(path, "Upgrade\\Backup");

            if (Directory.Exists(backup))
            {
                Directory.Delete(backup, true);
            }
            Directory.CreateDirectory(backup);

            // The x86 and x64 subfolders must exist before the LibRequest.dll moves below, because
            // File.Move does not create folders.
            string backupx86 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Upgrade\\Backup\\x86");
            if (!Directory.Exists(backupx86))
            {
                Directory.CreateDirectory(backupx86);
            }

            string backupx64 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Upgrade\\Backup\\x64");
            if (!Directory.Exists(backupx64))
            {
                Directory.CreateDirectory(backupx64);
            }

            // 关闭服务
            StopService();

            // 获取Server exe
            List<NativeMethods.MODULEENTRY32> exeList = new List<NativeMethods.MODULEENTRY32>();
            // Takes a snapshot of all processes. For each one, its first module, which is the
            // executable image, gives the full path to compare. Processes whose module snapshot
            // fails, such as those not accessible, give an invalid handle and are skipped. Every
            // handle opened here is closed.
            IntPtr hSnapshot = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPPROCESS, 0);

            if ((int)hSnapshot > 0)
            {
                NativeMethods.PROCESSENTRY32 pe32 = new NativeMethods.PROCESSENTRY32();
                pe32.dwSize = (uint)Marshal.SizeOf(pe32);

                bool bResult = NativeMethods.Process32First(hSnapshot, ref pe32);
                while (bResult)
                {
                    IntPtr hProcSnap = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPMODULE, pe32.th32ProcessID);
                    if ((int)hProcSnap > 0)
                    {
                        NativeMethods.MODULEENTRY32 moduleEntry = new NativeMethods.MODULEENTRY32();
                        moduleEntry.dwSize = (uint)Marshal.SizeOf(moduleEntry);

                        if (NativeMethods.Module32First(hProcSnap, ref moduleEntry))
                        {
                            // The comparison is on the full path, so only copies running from this
                            // service's own folder are matched.
                            if (exeFile.Equals(moduleEntry.szExePath, StringComparison.CurrentCultureIgnoreCase) ||
                                exeSVCFile.Equals(moduleEntry.szExePath, StringComparison.CurrentCultureIgnoreCase))
                            {
                                exeList.Add(moduleEntry);
                            }

                        }

                        NativeMethods.CloseHandle(hProcSnap);
                    }

                    bResult = NativeMethods.Process32Next(hSnapshot, ref pe32);
                }

                NativeMethods.CloseHandle(hSnapshot);
            }

            // 尝试结束服务进程
            foreach (NativeMethods.MODULEENTRY32 p in exeList)
            {
                GLog.WriteLog("中断进程: " + p.th32ProcessID.ToString() + "  " + p.szExePath);
                try
                {
                    Process process = Process.GetProcessById((int)p.th32ProcessID);
                    // A kill that fails, for example because the process has already exited after
                    // StopService, is logged and the next match is tried.
                    process.Kill();
                }
                catch (Exception ex)
                {
                    GLog.WriteLog("WelviFen " + ex.ToString());
                }

            }

            try
            {
                // Gives killed processes time to exit and release their files before they are
                // moved.
                Thread.Sleep(5000);
            }
            catch (Exception ex)
            {
                GLog.WriteLog("WelviFen " + ex.ToString());
            }

            try
            {
                GLog.WriteLog("WelviFen 备份： " + exeSVCFile);
                System.IO.File.Move(exeSVCFile, System.IO.Path.Combine(backup, SOFTKEY_SERVICE_EXE));
                GLog.WriteLog("WelviFen 备份： " + exeFile);
                System.IO.File.Move(exeFile, System.IO.Path.Combine(backup, SOFTKEY_SERVER_EXE));

                DirectoryInfo TheFolder = new DirectoryInfo(path);
                //遍历dll文件
                foreach (FileInfo NextFile in TheFolder.GetFiles("*.dll"))
                {
                    try
                    {
                        // SharpZipLib stays in place because this service uses it to unzip
                        // packages, and DirectoryCopy also leaves it out of the main copy.
                        if (NextFile.Name.Equals("ICSharpCode.SharpZipLib.dll", StringComparison.CurrentCultureIgnoreCase))
                        {
                            continue;
                        }

                        GLog.WriteLog("WelviFen 备份： " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, NextFile.Name));
                        System.IO.File.Move(Path.Combine(path, NextFile.Name), Path.Combine(backup, NextFile.Name));

                    }
                    catch (Exception ex)
                    {
                        GLog.WriteLog("WelviFen 异常" + ex.ToString());
                    }
                }

                string x64file = "x64\\LibRequest.dll";
                if (System.IO.File.Exists(Path.Combine(path, x64file)))
                {
                    GLog.WriteLog("WelviFen 备份： " + Path.Combine(path, x64file));
                    System.IO.File.Move(Path.Combine(path, x64file), Path.Combine(backup, x64file));
                }

                string x86file = "x86\\LibRequest.dll";
                if (System.IO.File.Exists(Path.Combine(path, x86file)))
                {
                    GLog.WriteLog("WelviFen 备份： " + Path.Combine(path, x86file));
                    System.IO.File.Move(Path.Combine(path, x86file), Path.Combine(backup, x86file));
                }

            }
            catch (Exception ex)
            {
                GLog.WriteLog("WelviFen 异常" + ex.ToString());
            }
        }

        /// <summary>
        /// Stops the license service, waits 5 seconds, kills processes running either license
        /// executable from workPath and waits 3 more seconds. It then moves both executables and
        /// all top-level DLLs into workPath\Backup. It returns true only if every move succeeded;
        /// otherwise it tries to move everything in Backup back to workPath and returns false.
        /// </summary>
        private bool BackupLicenseFile(string workPath)
        {
            string configExeFile = System.IO.Path.Combine(workPath, LicenseService_Config_EXE);
            string serverExeFile = System.IO.Path.Combine(workPath, LicenseService_Server_EXE);

            string strBackup = Path.Combine(workPath, "Backup");

            try
            {
                // A failure to create the Backup folder is only logged; the moves below then fail,
                // which leads to rollback and a false result.
                if (System.IO.Directory.Exists(strBackup))
                {
                    System.IO.Directory.Delete(strBackup, true);
                }

                System.IO.Directory.CreateDirectory(strBackup);
            }
            catch (Exception ex)
            {
                GLog.WriteLog("备份许可服务异常：" + ex.ToString());
            }

            // 关闭服务

            try
            {
                GLog.WriteLog("准备停止许可服务: " + LicenseService_NAME);
                if (ServiceIsExisted(LicenseService_NAME))
                {
                    if (ServiceIsRunning(LicenseService_NAME))
                    {
                        ServiceStop(LicenseService_NAME);
                        GLog.WriteLog("完成停止许可服务: " + LicenseService_NAME);
                    }
                }
            }
            catch (Exception ex)
            {
                GLog.WriteLog("停止许可服务异常" + ex.ToString());
            }


            try
            {
                Thread.Sleep(5000);
            }
            catch
            {

            }

            // 获取许可服务 exe
            List<NativeMethods.MODULEENTRY32> exeList = new List<NativeMethods.MODULEENTRY32>();
            IntPtr hSnapshot = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPPROCESS, 0);

            if ((int)hSnapshot > 0)
            {
                NativeMethods.PROCESSENTRY32 pe32 = new NativeMethods.PROCESSENTRY32();
                pe32.dwSize = (uint)Marshal.SizeOf(pe32);

                bool bResult = NativeMethods.Process32First(hSnapshot, ref pe32);
                while (bResult)
                {
                    IntPtr hProcSnap = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPMODULE, pe32.th32ProcessID);
                    if ((int)hProcSnap > 0)
                    {
                        NativeMethods.MODULEENTRY32 moduleEntry = new NativeMethods.MODULEENTRY32();
                        moduleEntry.dwSize = (uint)Marshal.SizeOf(moduleEntry);

                        if (NativeMethods.Module32First(hProcSnap, ref moduleEntry))
                        {
                            if (configExeFile.Equals(moduleEntry.szExePath, StringComparison.CurrentCultureIgnoreCase) ||
                                serverExeFile.Equals(moduleEntry.szExePath, StringComparison.CurrentCultureIgnoreCase))
                            {
                                exeList.Add(moduleEntry);
                            }

                        }

                        NativeMethods.CloseHandle(hProcSnap);
                    }

                    bResult = NativeMethods.Process32Next(hSnapshot, ref pe32);
                }

                NativeMethods.CloseHandle(hSnapshot);
            }

            // 尝试结束服务进程
            foreach (NativeMethods.MODULEENTRY32 p in exeList)
            {
                GLog.WriteLog("中断进程: " + p.th32ProcessID.ToString() + "  " + p.szExePath);
                try
                {
                    Process process = Process.GetProcessById((int)p.th32ProcessID);
                    process.Kill();
                }
                catch (Exception ex)
                {
                    GLog.WriteLog("WelviFen " + ex.ToString());
                }

            }

            try
            {
                Thread.Sleep(3000);
            }
            catch
            {

            }

            bool bBackedUp = false;

            try
            {
                GLog.WriteLog("许可服务 备份： " + serverExeFile);
                System.IO.File.Move(serverExeFile, System.IO.Path.Combine(strBackup, LicenseService_Server_EXE));
                GLog.WriteLog("许可服务 备份： " + configExeFile);
                System.IO.File.Move(configExeFile, System.IO.Path.Combine(strBackup, LicenseService_Config_EXE));

                DirectoryInfo TheFolder = new DirectoryInfo(workPath);
                //遍历文件
                foreach (FileInfo NextFile in TheFolder.GetFiles("*.dll"))
                {
                    GLog.WriteLog("许可服务 备份： " + Path.Combine(workPath, NextFile.Name));
                    System.IO.File.Move(Path.Combine(workPath, NextFile.Name), Path.Combine(strBackup, NextFile.Name));
                }

                bBackedUp = true;
            }
            catch (Exception ex)
            {
                GLog.WriteLog("备份许可服务异常：" + ex.ToString());
                // 回滚
                try
                {
                    DirectoryInfo TheFolder = new DirectoryInfo(strBackup);
                    //遍历文件
                    foreach (FileInfo NextFile in TheFolder.GetFiles("*.*"))
                    {
                        System.IO.File.Move(Path.Combine(strBackup, NextFile.Name), Path.Combine(workPath, NextFile.Name));
                    }
                }
                catch
                {

                }

            }

            return bBackedUp;

        }

        /// <summary>
        /// Matches the service name exactly and case-sensitively against every installed service.
        /// </summary>
        public static bool ServiceIsExisted(string serviceName)
        {
            ServiceController[] services = ServiceController.GetServices();

            return services.Any(s => s.ServiceName == serviceName);
        }

        /// <summary>
        /// Starts the service only when it is neither running nor start-pending, waits up to 30
        /// seconds, and returns true only if it is then running. An already running service returns
        /// false. If the wait times out, the TimeoutException propagates to the caller's catch.
        /// </summary>
        public static bool ServiceStart(string serviceName)
        {
            using (ServiceController service = new ServiceController(serviceName))
            {
                if ((service.Status != ServiceControllerStatus.Running) &&
                        (service.Status != ServiceControllerStatus.StartPending))
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        service.Close();
                        return true;
                    }

                }
                service.Close();
                return false;
            }
        }

        /// <summary>
        /// Waits with no time limit for the service to reach Stopped. For a service that is not
        /// running, it just reports whether it is already Stopped, so a service in StopPending
        /// gives false.
        /// </summary>
        public static bool ServiceStop(string serviceName)
        {
            ServiceController service = new ServiceController(serviceName);
            if (service.Status == ServiceControllerStatus.Running)
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped);

            }
            bool result = service.Status == ServiceControllerStatus.Stopped;

            service.Close();
            return result;
        }

        /// <summary>
        /// The Status property throws for an unknown service name, which is why callers check
        /// ServiceIsExisted first.
        /// </summary>
        public static bool ServiceIsRunning(string serviceName)
        {
            ServiceController service = new ServiceController(serviceName);
            bool result = service.Status == ServiceControllerStatus.Running;

            service.Close();
            return result;
        }

        /// <summary>
        /// Runs the installer classes inside the given executable in a new context, then commits.
        /// Any failure is rethrown as a new exception carrying only the message, which StartService
        /// catches and logs. The log line names the soft-key service whatever file is installed.
        /// </summary>
        public void InstallService(System.Collections.IDictionary stateSaver, string filepath)
        {
            try
            {
                AssemblyInstaller assemblyInstaller = new AssemblyInstaller
                {
                    UseNewContext = true,
                    Path = filepath
                };
                // The state dictionary is cleared so Install and Commit start from an empty saved
                // state.
                stateSaver.Clear();

                assemblyInstaller.Install(stateSaver);
                assemblyInstaller.Commit(stateSaver);

                assemblyInstaller.Dispose();

                GLog.WriteLog("WelviFen 完成安装服务: " + SOFTKEY_SERVICE_NAME);
            }
            catch (Exception ex)
            {
                throw new Exception("安装加密锁服务失败:\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Runs the uninstall action of the installer classes in the given executable; failures are
        /// rethrown with only the message.
        /// </summary>
        public void UnInstallService(string filepath)
        {
            try
            {
                AssemblyInstaller assemblyInstaller = new AssemblyInstaller
                {
                    UseNewContext = true,
                    Path = filepath
                };

                assemblyInstaller.Uninstall(null);
                assemblyInstaller.Dispose();
            }
            catch (Exception ex)
            {
                throw new Exception("卸载服务失败:" + ex.Message);
            }
        }

        /// <summary>
        /// Installs the soft-key service from this directory when it is not registered and the
        /// executable exists, then starts it if it is not running. Every error is logged and
        /// swallowed, so the worker continues and the next check tries again.
        /// </summary>
        private void StartService()
        {
            try
            {
                if (!ServiceIsExisted(SOFTKEY_SERVICE_NAME))
                {
                    System.Collections.IDictionary mySavedState = new System.Collections.Hashtable();

                    string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SOFTKEY_SERVICE_EXE);
                    if (File.Exists(file))
                    {
                        InstallService(mySavedState, file);
                    }
                }

                if (ServiceIsExisted(SOFTKEY_SERVICE_NAME))
                {
                    if (!ServiceIsRunning(SOFTKEY_SERVICE_NAME))
                    {
                        if (ServiceStart(SOFTKEY_SERVICE_NAME))
                        {
                            GLog.WriteLog("WelviFen 开启服务: " + SOFTKEY_SERVICE_NAME);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GLog.WriteLog(ex.ToString());
            }
        }

        /// <summary>
        /// Stops the soft-key service only when it exists and is running; errors are logged and
        /// swallowed, and BackupFile then kills any process still left.
        /// </summary>
        private void StopService()
        {
            try
            {
                GLog.WriteLog("准备停止软锁服务: " + SOFTKEY_SERVICE_NAME);
                if (ServiceIsExisted(SOFTKEY_SERVICE_NAME))
                {
                    if (ServiceIsRunning(SOFTKEY_SERVICE_NAME))
                    {
                        ServiceStop(SOFTKEY_SERVICE_NAME);
                        GLog.WriteLog("完成停止软锁服务:" + SOFTKEY_SERVICE_NAME);
                    }
                }
            }
            catch (Exception ex)
            {
                GLog.WriteLog(ex.ToString());
            }
        }

        /// <summary>
        /// Copies files recursively and throws when the source is missing. WelviFen.exe and
        /// Server.config are skipped at every level, and SharpZipLib is skipped unless yunguanjia
        /// is true. Subfolders named YunGuanJiaInstaller are skipped. Recursive calls always pass
        /// yunguanjia false, so even inside the installer folder, nested subfolders leave
        /// SharpZipLib out. With overwrite false, an existing target file makes CopyTo throw.
        /// </summary>
        private void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overwrite, bool yunguanjia)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("目录不存在：" + sourceDirName);
            }

            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            DirectoryInfo[] dirs = dir.GetDirectories();

            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                if (file.Name.Equals("ICSharpCode.SharpZipLib.dll", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (yunguanjia == false)
                    {
                        continue;
                    }
                }
                else if (file.Name.Equals("WelviFen.exe", StringComparison.CurrentCultureIgnoreCase) ||
                    file.Name.Equals("Server.config", StringComparison.CurrentCultureIgnoreCase))
                {
                    continue;
                }

                GLog.WriteLog("WelviFen 复制： " + file.FullName + "  ==> " + temppath);
                file.CopyTo(temppath, overwrite);
            }

            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    if (subdir.Name.Equals("YunGuanJiaInstaller", StringComparison.CurrentCultureIgnoreCase))
                        continue;

                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs, overwrite, false);
                }
            }
        }

        /// <summary>
        /// Returns 0 for null, non-numeric or out-of-range text, so a bad version part compares as
        /// 0.
        /// </summary>
        private int IntParse(string str)
        {
            int result = 0;
            int.TryParse(str, out result);

            return result;
        }

        /// <summary>
        /// Reads appSettings from Server.exe's configuration in this directory. Keys are matched
        /// after trimming and without regard to case, and the first match wins. A missing key,
        /// missing file or any read error returns defaultValue.
        /// </summary>
        public string GetConfigValue(string keyName, string defaultValue)
        {
            string keyValue = defaultValue;
            try
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(AppDomain.CurrentDomain.BaseDirectory + "\\Server.exe");

                string[] keys = config.AppSettings.Settings.AllKeys;

                foreach (var key in keys)
                {
                    if (key.Trim().Equals(keyName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        keyValue = config.AppSettings.Settings[key].Value;
                        return keyValue;
                    }
                }

            }
            catch
            {

            }

            return keyValue;
        }

        /// <summary>
        /// Serializes with DataContractJsonSerializer and decodes the bytes as UTF-8.
        /// </summary>
        private string ObjectToJSONString(Object jsonObject)
        {
            string jsonString;

            using (MemoryStream buffer = new MemoryStream())
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(jsonObject.GetType());

                serializer.WriteObject(buffer, jsonObject);
                jsonString = Encoding.UTF8.GetString(buffer.ToArray());
            }

            return jsonString;
        }

        /// <summary>
        /// Throws on JSON that does not match T; both HTTP helpers catch this and return an empty
        /// string.
        /// </summary>
        private T JSONStringToObject<T>(string jsonString)
        {
            T jsonObject;

            using (MemoryStream buffer = new MemoryStream(Encoding.UTF8.GetBytes(jsonString)))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                jsonObject = (T)serializer.ReadObject(buffer);
            }

            return jsonObject;

        }

        #region 组件设计器生成的代码

        IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// This name must match the name under which the service is installed.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "WelviFen";
        }


        #endregion

    }
}
