/*
 * Brings a local "Program" folder in line with a file list published on a server as UpdateLog.xml.
 * GetUpdateList downloads and parses that list and queues each entry whose local copy is missing
 * or differs in write time or length. StartUpdate then empties the queue one file at a time:
 * DoDownloadFile calls Update when it finishes, and Update starts the next download, so transfers
 * never overlap. GetUpdateList must run first, because StartUpdate relies on the queue and
 * needUpdateCount that it fills. GetProjectList separately lists directory names from an FTP
 * server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using System.Threading;

namespace BelnoRix
{
    /// <summary>
    /// 进度回调函数
    /// </summary>
    /// <param name="entireProgress">总进度</param>
    /// <param name="partProgress">子进度</param>
    public delegate void UpdateProgressCallback(int entireProgress, int partProgress);

    public class UpdateClient
    {
        /// <summary>
        /// ToString returns path, so concatenating an instance into a string inserts its relative
        /// path, as DoDownloadFile does when it builds the local and remote paths.
        /// </summary>
        public class NewFileInfo
        {
            public long size;
            public string path;
            public DateTime lastWriteTime;
            public long oldLength;
            public NewFileInfo(string path, DateTime lastWriteTime, long size)
            {
                this.path = path;
                this.lastWriteTime = lastWriteTime;
                this.size = size;
            }
            public override string ToString()
            {
                return path;
            }
        }

        /// <summary>
        /// Queue size at the moment the list was built; it stays fixed while the queue drains, so
        /// it serves as the denominator for overall progress.
        /// </summary>
        private int needUpdateCount;
        private UpdateProgressCallback progressCallback;
        private string url;
        private string project;
        public bool isUpdate;
        private WebClient updateClient;
        private Queue<NewFileInfo> updateQueue = new Queue<NewFileInfo>();
        private XmlDocument updateXML = new XmlDocument();
        /// <summary>
        /// Relative to the current working directory, for example "Program/" on Unix or "Program\"
        /// on Windows.
        /// </summary>
        private string defaultPath = "Program" + Path.DirectorySeparatorChar;

        public enum RST_GetUpdateList
        {
            SUCCESS = 0,
            FAIL_NETWORK = 1,
            FAIL_XMLFORMAT = 2
        }

        public UpdateClient()
        {
            if (!Directory.Exists("Program"))
            {
                Directory.CreateDirectory("Program");
            }
        }

        /// <summary>
        /// 获取需要更新的文件列表
        /// </summary>
        /// <param name="url">指定服务器上UpdateLog文件路径(UpadateLog文件所在的目录)</param>
        /// <returns></returns>
        public RST_GetUpdateList GetUpdateList(string url,string project)
        {
            using WebClient webClient = new WebClient();
            // Kept for the downloads that follow, which build each address as url + project + "/"
            // + path, so url must end with a separator.
            this.url = url;
            this.project = project;
            string xml;
            //获取xml
            try
            {
                xml = webClient.DownloadString(url + project + "\\UpdateLog.xml");
            }
            catch
            {
                return RST_GetUpdateList.FAIL_NETWORK;
            }
            //解析xml
            try
            {
                updateXML.LoadXml(xml);
            }
            catch
            {
                return RST_GetUpdateList.FAIL_XMLFORMAT;
            }
            // Each entry must hold name, size and write time as its first three children, in that
            // order. Bad size or date text makes long.Parse or DateTime.Parse throw out of this
            // method rather than return FAIL_XMLFORMAT.
            foreach (XmlNode node in updateXML.DocumentElement.ChildNodes)
            {
                string name = node.FirstChild.InnerText;
                string size= node.ChildNodes[1].InnerText;
                string lastWriteTime = node.ChildNodes[2].InnerText;
                if (IsNeedUpdate(name, DateTime.Parse(lastWriteTime), size))
                {
                    updateQueue.Enqueue(new NewFileInfo(name, DateTime.Parse(lastWriteTime), long.Parse(size)));
                }
            }
            needUpdateCount = updateQueue.Count;
            return RST_GetUpdateList.SUCCESS;
        }

        /// <summary>
        /// 判断一个文件是否需要更新
        /// </summary>
        /// <param name="path">文件相对路径</param>
        /// <param name="writeTime">服务器文件修改时间</param>
        /// <param name="length">服务器端文件长度</param>
        /// <returns></returns>
        private bool IsNeedUpdate(string path, DateTime writeTime, string length)
        {
            string fullpath = defaultPath + path;
            FileInfo fileInfo = null;
            try
            {
                // Entries that resolve outside Program, such as "../x", are never queued.
                if (!IsInsideProgramFolder(fullpath))
                {
                    return false;
                }
                fileInfo = new FileInfo(fullpath);
            }
            catch
            {
                return false;
            }
            if (fileInfo.Exists)
            {
                string len = fileInfo.Length.ToString();
                DateTime lastWriteTime = fileInfo.LastWriteTime;
                //时间或长度不同,则更新
                return !(lastWriteTime.Equals(writeTime) && len.Equals(length));
            }
            else//文件不存在，创建父目录
            {
                try
                {
                    // Creates the parent folder so the FileStream can create the file later, for
                    // example "Program/a" for "Program/a/b.dll".
                    Directory.CreateDirectory(fullpath.Substring(0, fullpath.LastIndexOf(Path.DirectorySeparatorChar)));
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Both paths are made absolute before comparing. The trailing separator stops a sibling
        /// such as "Program2/x" from passing the prefix test for "Program/".
        /// </summary>
        private bool IsInsideProgramFolder(string fullpath)
        {
            string basePath = Path.GetFullPath(defaultPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(fullpath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 更新文件
        /// </summary>
        public void StartUpdate(UpdateProgressCallback callback)
        {
            // With nothing queued, it reports completion at once and never stores the callback.
            if (needUpdateCount == 0)
            {
                isUpdate = false;
                callback(100, 100);
                return;
            }
            isUpdate = true;
            this.progressCallback = callback;
            Update();
        }

        private void Update()
        {
            // The end of the download chain: isUpdate stays true until this point.
            if (updateQueue.Count == 0)
            {
                if (updateClient != null)
                {
                    updateClient.Dispose();
                }
                isUpdate = false;
                return;
            }
            DoDownloadFile(updateQueue.Dequeue());
        }

        /// <summary>
        /// async void: StartUpdate returns at the first await, and the remaining work continues
        /// through the chain of Update calls. An attempt that fails without a server response waits
        /// 100 ms and retries. A WebException that carries a response abandons this file.
        /// </summary>
        private async void DoDownloadFile(NewFileInfo info)
        {
            bool isSuccess = false;
            long totalBytesRead = 0;
            // FileMode.Create truncates any existing copy, and the stream stays open across
            // retries so each resumed attempt appends to it.
            using (FileStream localFileStream = new FileStream(defaultPath + info, FileMode.Create))
            {
                while (!isSuccess)
                {
                    try
                    {
                        var httpRequest = (HttpWebRequest)WebRequest.Create(url + project + "/" + info);
                        httpRequest.Method = "GET";
                        if (info.size > 0)
                        {
                            // Asks only for the bytes still missing, so a retry resumes where the
                            // last one stopped. For a size of 10000 with 4096 bytes already read,
                            // the range is 4096–9999.
                            httpRequest.AddRange(totalBytesRead, info.size - 1);
                        }
                        using (var httpResponse = (HttpWebResponse)httpRequest.GetResponse())
                        {
                            using (var responseStream = httpResponse.GetResponseStream())
                            {
                                var buffer = new byte[4096];

                                int bytesRead;
                                while ((bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                {
                                    totalBytesRead += bytesRead;
                                    // The current file has already been dequeued. With 4 files,
                                    // while the second is downloading the queue holds 2, giving (1
                                    // - 2/4) * 100 = 50 overall; the per-file value is bytes read
                                    // divided by size.
                                    progressCallback((int)((1 - (float)updateQueue.Count / needUpdateCount) * 100), (int)((float)totalBytesRead / info.size * 100));
                                    await localFileStream.WriteAsync(buffer, 0, bytesRead);
                                }
                            }
                        }
                        // The stream is closed before the timestamp is set, so no later write or
                        // close changes it. Copying the server time makes IsNeedUpdate see a match
                        // on the next check.
                        localFileStream.Close();
                        FileInfo fileInfo = new FileInfo(defaultPath + info.path);
                        fileInfo.LastWriteTime = info.lastWriteTime;
                        isSuccess = true;
                    }
                    catch (WebException e) when (e.Response != null)
                    {
                        // The file keeps whatever was written so far and does not get the server
                        // timestamp, so the next GetUpdateList queues it again.
                        break;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
            // Runs after success or abandonment alike, so one failing file does not stop the rest.
            Update();
        }

        /// <summary>
        /// 从ftp服务器上获取工程列表
        /// </summary>
        /// <param name="ftpAddress">ftp服务器端地址</param>
        /// <returns>如果获取工程列表失败，返回null</returns>
        public static string[] GetProjectList(string ftpAddress)
        {
            FtpWebRequest ftpWebRequest;
            try
            { 
                // Any failure while creating the request, including an address that does not yield
                // an FtpWebRequest, returns null.
                ftpWebRequest  = (FtpWebRequest)WebRequest.Create(ftpAddress);
                ftpWebRequest.Method = WebRequestMethods.Ftp.ListDirectory;
                ftpWebRequest.Credentials = new NetworkCredential("FTPUser", "FTP_PASSWORD_PLACEHOLDER");
                ftpWebRequest.UseBinary = true;
            }
            catch
            {
                return null;
            }
            try
            {
                using FtpWebResponse webResponse = (FtpWebResponse)ftpWebRequest.GetResponse();
                string names = (new StreamReader(webResponse.GetResponseStream(), Encoding.Default)).ReadToEnd();
                // ListDirectory returns one name per CRLF-separated line; empty lines are dropped.
                return names.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch {
                return null;
            }
        }
    }

}
