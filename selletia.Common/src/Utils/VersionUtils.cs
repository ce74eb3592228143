/*
 * Checks for application updates over HTTP and fetches them. CheckVersion downloads a version XML
 * into a temp folder, and AnalyzeFileVer20191228 compares that file's Version with the file
 * version of the installed executable, which it finds through the per-user registry.
 * DownLoadToolUpdate fetches a list of names and then each listed file, while AnalyzeFile passes
 * DownloadFiles only the files whose size or write time differs locally. Every download goes
 * through DownloadFile, and names from remote lists are checked by GetPathInFolder before they are
 * written. Host settings are read from appSettings once, when the class is first used.
 */
using selletia.Common.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;

namespace selletia.Common.Utils
{
    public static class VersionUtils
    {
        // The update host's addresses can be pointed elsewhere from the exe's config (appSettings).
        public static readonly string HOST_ADDRESS_VERSION_INFO = Setting("HOST_ADDRESS_VERSION_INFO", "https://updates.example/Setups/XML/version-info.xml");
        /// <summary>
        /// DownLoadToolUpdate appends paths with no separator, so a configured value must end with
        /// a slash.
        /// </summary>
        public static readonly string HOST_ADDRESS = Setting("HOST_ADDRESS", "https://updates.example/Setups/");
        public const string FILE_VERSION_INFO_NAME = "version-info.xml";
        /// <summary>
        /// This is a bare host name rather than a URL, because checkInternet passes it to Ping.
        /// </summary>
        public static readonly string HOST_ADDRESS_INTERNET = Setting("HOST_ADDRESS_INTERNET", "updates.example");
        public const string UPDATE_FILE_NAME = "update.txt";
        /// <summary>
        /// Temp subfolder used by CheckVersion and DownloadFiles; DownloadFiles deletes it
        /// wholesale, so nothing else should be kept there.
        /// </summary>
        public const string TEMP_DIR = "Program1_Temp";
        /// <summary>
        /// Temp subfolder for DownLoadToolUpdate; it is never cleared here, so files from earlier
        /// runs stay alongside new ones.
        /// </summary>
        public const string TOOLUPDATEIDOC = "ToolUpdateIdoc";
        public const string ToolName = "selletia.ESign.Application";
        /// <summary>
        /// Set by DownLoadToolUpdate to the full path of the first listed file, and empty until
        /// that method has run.
        /// </summary>
        public static string fileTool = "";
        /// <summary>
        /// Set as a side effect of AnalyzeFileVer20191228 and holds the installed executable's
        /// version data for later readers.
        /// </summary>
        public static FileVersionInfo myFileVersionInfo;
        public const string MessDisconectInternet = "Không thể kết nối máy chủ. Vui lòng kiểm tra lại đường truyền mạng của bạn!";

        /// <summary>
        /// Creates the folder first because the download writes straight into it, then parses the
        /// freshly downloaded file on every call.
        /// </summary>
        public static VersionsResult CheckVersion()
        {
            string url = HOST_ADDRESS_VERSION_INFO;
            // Path.GetTempPath ends with a separator, so TEMP_DIR can be appended directly.
            string localPath = Path.GetTempPath() + TEMP_DIR + "\\" + FILE_VERSION_INFO_NAME;
            CreateTempDirectory();
            DownloadFile(url, localPath);
            return AnalyzeFileVer20191228(localPath);
        }
        /// <summary>
        /// The list must have at least one line, because its first entry becomes fileTool.
        /// </summary>
        public static void DownLoadToolUpdate()
        {
            string url = HOST_ADDRESS + "ToolUpdate/listFileToolUpdate.txt";
            string localPath = Path.GetTempPath() + TOOLUPDATEIDOC + "\\listFileToolUpdate.txt";
            string localFolder = Path.GetTempPath() + TOOLUPDATEIDOC;

            // Created before the first download because the list file is written into this folder.
            if (!Directory.Exists(localFolder))
            {
                Directory.CreateDirectory(localFolder);
            }
            DownloadFile(url, localPath);
            string[] fileListInfo = File.ReadAllLines(localPath);

            foreach (string file in fileListInfo)
            {
                string urlDll = HOST_ADDRESS + "ToolUpdate/" + file;
                // Names come from the downloaded list, so each one is resolved and checked to stay
                // inside the folder before anything is written.
                string localDll = GetPathInFolder(localFolder, file);
                DownloadFile(urlDll, localDll);
            }

            // Chosen by position, so the order of the list decides which file is exposed.
            fileTool = GetPathInFolder(localFolder, fileListInfo[0]);

        }
        /// <summary>
        /// Returns the comparison of the server Version with the installed file's FileVersion,
        /// wrapped together with the parsed Versions.
        /// </summary>
        public static VersionsResult AnalyzeFileVer20191228(string filePath)
        {
            string versionInfoXml = string.Empty;
            Serializer serializer = new Serializer();
            versionInfoXml = File.ReadAllText(filePath);
            // XmlSerializer maps the document root onto Versions, and a root that does not match
            // the class mapping makes Deserialize throw.
            var versions = serializer.Deserialize<Versions>(versionInfoXml);

            string applicationPath = Assembly.GetEntryAssembly().GetName().CodeBase;

            Uri pathToExecutable = new Uri(applicationPath);

            string path = pathToExecutable.LocalPath;
            // Opens the per-user key read-only, and its stored value is used below as a folder
            // prefix.
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\selletia.ESign");

            // This is plain concatenation, so the registry value must end with a separator; for
            // example, C:\App\ gives C:\App\ followed by ToolName and .exe.
            string filePathVer = key.GetValue("selletia.ESign").ToString() + VersionUtils.ToolName+".exe";
            key.Close();

            myFileVersionInfo = FileVersionInfo.GetVersionInfo(filePathVer);
            // The server version is passed first, so 1 means the server is newer, -1 means the
            // installed file is newer and 0 means they are equal.
            int flag = VersionCompare(versions.Version, myFileVersionInfo.FileVersion);
            VersionsResult versionsResult = new VersionsResult
            {
                Versions = versions,
                FlagVersion = flag.ToString()
            };
            return versionsResult;
        }
        /// <summary>
        /// dùng để kiểm tra danh sách File và tải về sau khi so sánh file có trong danh sách update
        /// Nếu trong file danh sách có mà dưới máy client chưa có hoặc File khác size => Down File về
        /// </summary>
        /// <param name="filePath"></param>
        public static void AnalyzeFile(string filePath)
        {
            // Names are collected first so that DownloadFiles, which resets the temp folder, runs
            // once for all of them.
            List<string> fileList = new List<string>();
            // đọc toàn bộ danh sách file trong phiên bản update

            string content = File.ReadAllText(filePath);

            // tách theo dòng
            string[] temp = content.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            // Splitting on Environment.NewLine with empty entries removed skips blank lines; each
            // remaining line needs three fields or the indexing below throws.
            foreach (string item in temp)
            {
                // tách các ký tự ngăn cách. VD: Trang_Chu.cs|633741742637473500|2304

                string[] temp2 = item.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                // Empty fields are dropped by the split, so a line such as a||5 gives only two
                // parts and index 2 fails.
                string fileName = temp2[0];
                // A non-numeric field makes Convert.ToInt64 throw FormatException, which stops the
                // check before anything is downloaded.
                long ticks = Convert.ToInt64(temp2[1]);
                long length = Convert.ToInt64(temp2[2]);

                // đường dẫn file tuyệt đối
                string localPathFile = Environment.CurrentDirectory + "\\" + fileName;

                // nếu file đó không có trong thư mục thì add danh sách download về
                if (!System.IO.File.Exists(localPathFile))
                    fileList.Add(fileName);
                else
                {
                    // Even a one-tick difference from LastWriteTime.Ticks counts, so copying or
                    // touching a local file makes it download again.
                    FileInfo inf = new FileInfo(localPathFile);
                    // nếu file đó có sự khác biệt về độ dài file hoặc giờ cập nhật so với trên server thì thêm vào danh sách download về
                    if (inf.Length != length || inf.LastWriteTime.Ticks != ticks)
                        fileList.Add(fileName);
                }
            }
            // DownloadFiles is called only when something differs, because it deletes the temp
            // folder first.
            if (fileList.Count > 0)
            {
                DownloadFiles(fileList);
            }
            else
            {
                Debug.Print("Không có file nào cần cập nhật");
            }
        }

        /// <summary>
        /// Earlier contents of TEMP_DIR are removed, including a version-info.xml left by
        /// CheckVersion.
        /// </summary>
        public static void DownloadFiles(List<string> fileList)
        {
            // xóa toàn bộ thư mục tạm
            if (Directory.Exists(Path.GetTempPath() + TEMP_DIR))
                Directory.Delete(Path.GetTempPath() + TEMP_DIR, true);
            // Recreated because the delete above removed it, and downloads need an existing
            // folder.
            CreateTempDirectory();

            foreach (string file in fileList)
            {
                // A name with a subfolder needs that subfolder to exist already, because nothing
                // here creates it.
                string localPath = GetPathInFolder(Path.GetTempPath() + TEMP_DIR, @file);
                string url = HOST_ADDRESS + "/" + @file;

                DownloadFile(url, localPath);
            }
        }

        /// <summary>
        /// Fetches remotePath synchronously into localPath, creating or replacing the file;
        /// failures surface as WebException.
        /// </summary>
        public static void DownloadFile(string remotePath, string localPath)
        {
            using (WebClient wc = new WebClient())
            {
                // Sets the process-wide protocol on every call, so it affects all later
                // connections in the process, not just this client.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                wc.DownloadFile(remotePath, localPath);
            }

        }

        /// <summary>
        /// Rejects names that resolve outside the folder, such as "..\x.dll". The trailing
        /// separator stops "ToolUpdateIdocX" from passing as a prefix match.
        /// </summary>
        private static string GetPathInFolder(string folder, string fileName)
        {
            // For example, C:\T and C:\T\ both give the base C:\T\, so the trailing separator is
            // always exactly one.
            string basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath collapses . and .. segments, so the check below sees the real target.
            string fullPath = Path.GetFullPath(basePath + fileName);
            // The comparison ignores case to match Windows paths.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("File name is outside the update folder: " + fileName);
            return fullPath;
        }

        /// <summary>
        /// Returns defaultValue when the key is absent. It is called only from static field
        /// initializers, so config edits made after first use are not seen.
        /// </summary>
        private static string Setting(string name, string defaultValue)
        {
            return ConfigurationManager.AppSettings[name] ?? defaultValue;
        }

        /// <summary>
        /// Creates TEMP_DIR under the temp path only if it is missing, so repeated calls are
        /// harmless.
        /// </summary>
        public static void CreateTempDirectory()
        {
            string path = Path.GetTempPath() + TEMP_DIR;
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }
        /// <summary>
        /// Returns 1 when v1 is higher, -1 when v2 is higher and 0 when they are equal, comparing
        /// dot-separated segments as whole numbers.
        /// </summary>
        public static int VersionCompare(string v1, string v2)
        {
            int ver1 = 0, ver2 = 0, i = 0, j = 0;
            int len1 = v1.Length, len2 = v2.Length;

            // Runs while either string has characters left, so a missing segment reads as zero;
            // for example, 1.2 against 1.2.0 compares 1 with 1, 2 with 2 and then 0 with 0, giving
            // 0.
            while (i < len1 || j < len2)
            {
                while (i < len1 && v1[i] != '.')
                {
                    // Builds the segment value digit by digit; for example, 1.10 against 1.9
                    // compares 10 with 9 in the second segment, so 1.10 is higher, unlike in a
                    // string comparison.
                    ver1 = ver1 * 10 + (v1[i] - '0');
                    i++;
                }

                while (j < len2 && v2[j] != '.')
                {
                    ver2 = ver2 * 10 + (v2[j] - '0');
                    j++;
                }

                // The first segment that differs decides the result, and later segments are not
                // read.
                if (ver1 > ver2)
                    return 1;
                if (ver2 > ver1)
                    return -1;

                // Resets the values for the next segment, while i and j step over the dot or past
                // the end.
                ver1 = ver2 = 0;
                i++;
                j++;
            }
            return 0;
        } 
        /// <summary>
        /// Sends one echo request with a 32-byte buffer and a 1000 ms timeout, and returns true
        /// only for a Success reply.
        /// </summary>
        public static Boolean checkInternet()
        {
            try
            {
                Ping myPing = new Ping();
                String host = HOST_ADDRESS_INTERNET; 
                byte[] buffer = new byte[32];
                int timeout = 1000; PingOptions pingOptions = new PingOptions();
                PingReply reply = myPing.Send(host, timeout, buffer, pingOptions);
                myPing.Dispose();
                if (reply.Status == IPStatus.Success)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // Any exception, such as a host name that cannot be resolved, gives false instead
                // of propagating.
                return false;
            }
        }
    }
}
