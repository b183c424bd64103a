/*
 * Talks to the file warehouse service through HTTP POST requests. Each operation appends an action
 * name to the base URL and sends its arguments as request headers holding Base64 of UTF-8 text,
 * with an empty body. Every request also carries the encoded context and the token, and is
 * recorded so that Interrupt can abort it. Interrupt also clears _runningFlag, which the download
 * loops check after each chunk. Each download first fetches the file hash and fails with "not
 * found" when it is missing, then copies the Download reply into a stream, a local file, a byte
 * array or a Base64 string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Cache;
using System.IO;
using Kingdee.BOS.Resource;
using System.Security.Cryptography.X509Certificates;

namespace Kingdee.K3.PLM.OpenApi.FileService.Warehouse
{
    public class HttpProxy
    {
        /// <summary>
        /// Timeout in milliseconds used for DTSFile requests, 3,600,000 ms or one hour.
        /// </summary>
        private const int DTS_TIME_NEEDED = 3600000;
        private const int BUFFER_SIZE = 102400;
        /// <summary>
        /// Cleared by Interrupt and never set back, so an interrupted proxy stops any later
        /// download after writing its first chunk.
        /// </summary>
        private bool _runningFlag = true;

        private string _url = string.Empty;
        protected string _ctx = string.Empty;
        protected string _tokenKey = string.Empty;
        //创建的Http
        private List<HttpWebRequest> _requests = new List<HttpWebRequest>();

        /// <summary>
        /// http代理
        /// </summary>
        /// <param name="httpAppUrl">应用URL</param>
        /// <param name="serviceContext">服务上下文</param>
        /// <param name="tokenKey">token令牌 字符串键值</param>
        public HttpProxy(string httpAppUrl, string serviceContext,string tokenKey)
        {
            _url = httpAppUrl;
            // The service context is sent as Base64 of its UTF-8 bytes so that any characters fit
            // in a header value.
            _ctx = Convert.ToBase64String(Encoding.UTF8.GetBytes(serviceContext));
            _tokenKey = tokenKey;
        }
        public void Interrupt()
        {
            // The flag is cleared before aborting, so download loops stop at their next check even
            // if an abort fails; abort errors are ignored.
            _runningFlag = false;
            lock (_requests)
            {
                foreach (HttpWebRequest request in _requests)
                {
                    try
                    {
                        request.Abort();
                    }
                    catch
                    {
                    }
                }
            }
        }
        private string CombineUrlPath(string path1, string path2)
        {
            if (string.IsNullOrWhiteSpace(path1))
            {
                return path2;
            }
            if (string.IsNullOrWhiteSpace(path2))
            {
                return string.Empty;
            }
            if (path1[path1.Length - 1] != '/')
            {
                path1 = path1 + "/";
            }
            if (path2[0] == '/')
            {
                path2 = path2.Substring(1);
            }
            return path1 + path2;
        }

        /// <summary>
        /// Shared by the whole process: once an https URL has applied the protocol settings, later
        /// calls skip them. An http URL leaves the flag false, so a later https call still applies
        /// the settings.
        /// </summary>
        private static bool _setted = false;
        /// <summary>
        /// 允许浏览器SSL
        /// 推送链接地址有SSL时候需要调用，启用SSL请求
        /// </summary>
        /// <param name="url">推送链接地址.示例:string url = "https://safe.baidu.com/";</param>
        public static void SetSecurityProtocol(string url)
        {
            // The URL is parsed before the flag is checked, so an invalid URL throws on every
            // call.
            Uri uri = new Uri(url);
            if (!_setted)
            {
                try
                {
                    if (uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
                    {
                        ServicePointManager.Expect100Continue = true;
                        // Changes ServicePointManager settings for the whole process, allowing TLS
                        // 1.0, 1.1 and 1.2 and enabling Expect: 100-continue.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;//SecurityProtocolType.Tls12 .NET4.5以上才有
                        _setted = true;
                    }
                }
                catch
                {
                    _setted = false;
                }
            }
        }

        #region 处理HttpRequest
        private HttpWebRequest GetRequest(string url)
        {
            return GetRequest(url, 0);
        }
        /// <summary>
        /// A timeout of 0 keeps the framework's default request timeout. Each request is a POST
        /// with caching turned off, and it is added to _requests before it is returned.
        /// </summary>
        private HttpWebRequest GetRequest(string url, int timeout)
        {
            SetSecurityProtocol(url);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("CTX", _ctx);
            request.Headers.Add("token", _tokenKey);
            request.Method = "POST";
            if (timeout > 0)
            {
                request.Timeout = timeout;
            }
            //设置HTTP请求缓存策略的NoCacheNoStore值，启动在HTTP请求和响应过程中不缓存
            HttpRequestCachePolicy noCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            request.CachePolicy = noCachePolicy;
            lock (_requests)
            {
                _requests.Add(request);
            }
            return request;
        }
        #endregion
        #region GetResponse
        /// <summary>
        /// A WebException that carries a response, such as an HTTP error status, is unwrapped so
        /// ValidResponse can turn that status into a message. One without a response is rethrown in
        /// the inner try, caught there, and replaced by an exception holding its message plus any
        /// inner message.
        /// </summary>
        private HttpWebResponse GetResponse(HttpWebRequest request)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                try
                {
                    if (e.Response == null)
                    {
                        throw e;
                    }
                    response = (HttpWebResponse)e.Response;
                }
                catch
                {
                    string m = e.Message;
                    if (e.InnerException != null)
                    {
                        m += string.Format("({0})", e.InnerException.Message);
                    }
                    throw new Exception(m);
                }
            }
            ValidResponse(response);
            return response;
        }
        private HttpWebResponse GetResponse(string url)
        {
            return GetResponse(url, null);
        }
        private HttpWebResponse GetResponse(string url, Dictionary<string, object> values)
        {
            return GetResponse(url, values, 0);
        }
        /// <summary>
        /// Each header value goes through ToString and then Base64, so true is sent as the Base64
        /// of "True" and 0 as the Base64 of "0".
        /// </summary>
        private HttpWebResponse GetResponse(string url, Dictionary<string, object> values, int timeout)
        {
            HttpWebRequest request = GetRequest(url, timeout);

            if (values != null)
            {
                foreach (string key in values.Keys)
                {
                    request.Headers.Add(key, GetBase64String(values[key].ToString()));
                }
            }

            // Opening and closing the request stream sends an empty POST body, which has to happen
            // before the response is requested.
            using (System.IO.Stream requestStream = request.GetRequestStream())
            {
                requestStream.Close();
            }
            HttpWebResponse response = GetResponse(request);

            ValidResponse(response);
            return response;
        }
        #endregion
        #region Method
        /// <summary>
        /// Closes the response before throwing so its connection is released. The message is the
        /// status code and description, for example "NotFound:Not Found".
        /// </summary>
        private void ValidResponse(HttpWebResponse response)
        {
            if (response.StatusCode != HttpStatusCode.OK)
            {
                response.Close();
                throw new Exception(string.Format("{0}:{1}", response.StatusCode, response.StatusDescription));
            }
        }
        /// <summary>
        /// Reads the whole body as UTF-8 text; disposing the reader also closes the response
        /// stream.
        /// </summary>
        private  string GetContent(HttpWebResponse response)
        {
            string result = string.Empty;
            using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                result = sr.ReadToEnd();
                sr.Close();
            }
            return result;
        }

        /// <summary>
        /// Returns -1 for any reply that is not a whole number.
        /// </summary>
        private  long GetContinousPos(string tempFileName)
        {
            string url = CombineUrlPath(_url, "GetContinousLength");
            Dictionary<string, object> values = new Dictionary<string, object>();
            values["TempFileName"] = tempFileName;
            string ret = GetContent(GetResponse(url, values));
            long pos = -1;
            if (!long.TryParse(ret, out pos))
            {
                return -1;
            }
            else
            {
                return pos;
            }
        }



        /// <summary>
        /// The Test action must answer "ok" in any letter case; any other body gives false, while
        /// transport and status errors throw.
        /// </summary>
        public  bool IsConnected()
        {
            string url = CombineUrlPath(_url, "Test");
            string ret = GetContent(GetResponse(url, new Dictionary<string, object>()));
            return string.Compare(ret, "ok", true) == 0;
        }
        /// <summary>
        /// The reply body is returned as it is, with no parsing or trimming.
        /// </summary>
        public  string GetFileTimeStamp(string fileId)
        {
            string url = CombineUrlPath(_url, "FileTimeStamp");
            Dictionary<string, object> values = new Dictionary<string, object>();
            values["FileId"] = fileId;
            string ret = GetContent(GetResponse(url, values));
            return ret;
        }

        private string GetBase64String(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }
        /// <summary>
        /// Only a reply of "1", after surrounding whitespace is trimmed, counts as success.
        /// </summary>
        public  bool Flush(string fileID, string tempFileName)
        {
            string url = CombineUrlPath(_url, "Flush");
            Dictionary<string, object> values = new Dictionary<string, object>();
            values["FileID"] = fileID;
            values["TempFileName"] = tempFileName;

            string ret = GetContent(GetResponse(url, values)).Trim();
            return ret == "1";
        }
        /// <summary>
        /// A "-1" reply is mapped to null, and the download methods treat a null or empty hash as
        /// file not found.
        /// </summary>
        private  string GetFileHash(string fileID)
        {
            string url = CombineUrlPath(_url, "GetHash");
            Dictionary<string, object> values = new Dictionary<string, object>();
            values["FileID"] = fileID;
            string ret = GetContent(GetResponse(url, values));
            if (ret == "-1")
            {
                return null;
            }
            else
            {
                return ret;
            }
        }
        /// <summary>
        /// long.Parse throws if the reply body is not a number.
        /// </summary>
        public  long GetFileLength(string fileID)
        {
            string url = CombineUrlPath(_url, "GetLength");
            Dictionary<string, object> values = new Dictionary<string, object>();
            values["FileID"] = fileID;
            return long.Parse(GetContent(GetResponse(url, values)));
        }

        /// <summary>
        /// Compares the untrimmed body exactly with "1".
        /// </summary>
        public  bool CheckNeedDTS(string fileID)
        {
            string url = CombineUrlPath(_url, "CheckDTS");
            Dictionary<string, object> values = new Dictionary<string, object>();
            values["FileID"] = fileID;
            return GetContent(GetResponse(url, values)) == "1";
        }
        /// <summary>
        /// The reply body is read and discarded, under the one-hour timeout.
        /// </summary>
        public  void DTSFile(string fileID)
        {
            string url = CombineUrlPath(_url, "DTSFile");
            Dictionary<string, object> values = new Dictionary<string, object>();
            values["FileID"] = fileID;
            GetContent(GetResponse(url, values, DTS_TIME_NEEDED));
        }

        /// <summary>
        /// Copies the reply in 1 MB (1024 * 1024 byte) chunks into the caller's stream and leaves
        /// that stream open. The interrupt flag is checked after each chunk is written, so up to
        /// one more chunk can arrive after Interrupt. Every exception is rewrapped, keeping only
        /// its message.
        /// </summary>
        public void DownloadStream(Stream stream, string fileID)
        {
            ToDTSFile(fileID);
            string hash = GetFileHash(fileID);
            long size = GetFileLength(fileID);
            if (string.IsNullOrEmpty(hash))
            {
                throw new Exception(string.Format(ResManager.LoadKDString("没有找到({0})对应的数据", "120022000000641", SubSystemType.PLM), fileID));
            }

            string url = CombineUrlPath(_url, "Download");
            Dictionary<string, object> values = new Dictionary<string, object>();
            values["FileID"] = fileID;
            values["GetOriginFile"] = true;
            values["Offset"] = 0;
            HttpWebResponse response = GetResponse(url, values);
            int max = 1024 * 1024;
            byte[] buffer = new byte[max];
            try
            { 
                using (Stream responseStream = response.GetResponseStream())
                {
                    int readLength = 0;

                    while ((readLength = responseStream.Read(buffer, 0, max)) > 0)
                    {
                        stream.Write(buffer, 0, readLength);
                        if (!_runningFlag)
                        {
                            responseStream.Close();
                            throw new Exception("Interrupted!");
                        }
                    }
                    responseStream.Close();
                }
                response.Close();
            }
            catch (Exception exp)
            {
                throw new Exception(exp.Message);
            }
        }

        /// <summary>
        /// Buffers the whole file in memory, then copies it into an array of exactly the length
        /// read; the interrupt check and the message-only rewrap work as in DownloadStream.
        /// </summary>
        public byte[] DownloadByte(string fileID)
        {
            ToDTSFile(fileID);
            string hash = GetFileHash(fileID);
            long size = GetFileLength(fileID);
            if (string.IsNullOrEmpty(hash))
            {
                throw new Exception(string.Format(ResManager.LoadKDString("没有找到({0})对应的数据", "120022000000641", SubSystemType.PLM), fileID));
            }

            string url = CombineUrlPath(_url, "Download");
            Dictionary<string, object> values = new Dictionary<string, object>();
            values["FileID"] = fileID;
            values["GetOriginFile"] = true;
            values["Offset"] = 0;
            HttpWebResponse response = GetResponse(url, values);
            int max = 1024 * 1024;
            byte[] buffer = new byte[max];
            try
            {
                using (Stream responseStream = response.GetResponseStream())
                {
                    MemoryStream ms = new MemoryStream();
                    int readLength = 0;

                    while ((readLength = responseStream.Read(buffer, 0, max)) > 0)
                    {
                        ms.Write(buffer, 0, readLength);
                        if (!_runningFlag)
                        {
                            try { ms.Close(); responseStream.Close(); }
                            catch { }
                            throw new Exception("Interrupted!");
                        }
                        ms.Flush();
                    }
                    responseStream.Close();
                    byte[] data = new byte[ms.Length];
                    ms.Position = 0;
                    ms.Read(data, 0, (int)ms.Length);
                    ms.Close();
                    response.Close();
                    return data;
                }
            }
            catch (Exception exp)
            {
                throw new Exception(exp.Message);
            }
        }


        /// <summary>
        /// Creates an empty local file if none exists, then reopens it with FileMode.Create, which
        /// truncates earlier content; FileShare.Read lets others read it during the write. The
        /// empty file stays even when the hash check then reports the file as not found, and after
        /// an interrupt or error a partly written file remains.
        /// </summary>
        public  void Download(string localFile, string fileID)
        {
            if (!File.Exists(localFile))
            {
                File.Create(localFile).Close();
            }

            ToDTSFile(fileID);
            string hash = GetFileHash(fileID);
            long size = GetFileLength(fileID);
            if (string.IsNullOrEmpty(hash))
            {
                throw new Exception(string.Format(ResManager.LoadKDString("没有找到({0})对应的数据", "0034086000016152", SubSystemType.PLM), fileID));
            }
            FileInfo destFile = new FileInfo(localFile);
            string url = CombineUrlPath(_url, "Download");
            Dictionary<string, object> values = new Dictionary<string, object>();
            values["FileID"] = fileID;
            values["GetOriginFile"] = true;
            values["Offset"] = 0;
            HttpWebResponse response = GetResponse(url, values);
            int max = 1024 * 1024;
            byte[] buffer = new byte[max];
            try
            {
                using (FileStream fs = destFile.Open(System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read))
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        int readLength = 0;

                        while ((readLength = responseStream.Read(buffer, 0, max)) > 0)
                        {
                            fs.Write(buffer, 0, readLength);
                            if (!_runningFlag)
                            {
                                try { fs.Close(); responseStream.Close(); }
                                catch { }
                                throw new Exception("Interrupted!");
                            }
                            // The file is flushed after every chunk, so data written before an
                            // interrupt is already on disk.
                            fs.Flush();
                        }
                        responseStream.Close();
                    }
                    fs.Close();
                }
                response.Close();
            }
            catch (Exception exp)
            {
                throw new Exception(exp.Message);
            }
        }

        /// <summary>
        /// Buffers the file in memory like DownloadByte and returns it as one Base64 string; a
        /// zero-length file gives an empty string, and errors propagate.
        /// </summary>
        public string DownloadBase64(string fileID)
        {
            string result = "";
            ToDTSFile(fileID);
            string hash = GetFileHash(fileID);
            long size = GetFileLength(fileID);
            if (string.IsNullOrEmpty(hash))
            {
                throw new Exception(string.Format(ResManager.LoadKDString("没有找到({0})对应的数据", "120022000000641", SubSystemType.PLM), fileID));
            }

            string url = CombineUrlPath(_url, "Download");
            Dictionary<string, object> values = new Dictionary<string, object>();
            values["FileID"] = fileID;
            values["GetOriginFile"] = true;
            values["Offset"] = 0;


            HttpWebResponse response = GetResponse(url, values);
            int max = 1024 * 1024;
            byte[] buffer = new byte[max];

            try
            {
                using (Stream responseStream = response.GetResponseStream())
                {
                    MemoryStream ms = new MemoryStream();
                    int readLength = 0;

                    while ((readLength = responseStream.Read(buffer, 0, max)) > 0)
                    {
                        ms.Write(buffer, 0, readLength);
                        if (!_runningFlag)
                        {
                            try { ms.Close(); responseStream.Close(); }
                            catch { }
                            throw new Exception("Interrupted!");
                        }
                        ms.Flush();
                    }
                    responseStream.Close();
                    byte[] data = new byte[ms.Length];
                    ms.Position = 0;
                    ms.Read(data, 0, (int)ms.Length);
                    ms.Close();
                    result = Convert.ToBase64String(data);
                }
                response.Close();
            }
            catch (Exception exp)
            {
                throw new Exception(exp.Message);
            }
            return result;
        }

        private void ToDTSFile(string fileID)
        {
        }
        /// <summary>
        /// Sends the source and destination IDs as headers and parses the reply as a number,
        /// returning -1 for anything unparsable.
        /// </summary>
        public long FtpCopyFile(string sourceFileID, string destinationFileID)
        {
            string url = CombineUrlPath(_url, "Copy");
            Dictionary<string, object> values = new Dictionary<string, object>();
            values["SourceFileID"] = sourceFileID;
            ToDTSFile(sourceFileID);
            values["DestinationFileID"] = destinationFileID;
            string ret = GetContent(GetResponse(url, values));
            long pos = -1;
            if (!long.TryParse(ret, out pos))
            {
                return -1;
            }
            else
            {
                return pos;
            }
        }

        /// <summary>
        /// Runs the command with a ten-minute timeout (600,000 ms) and returns the reply body
        /// unchanged.
        /// </summary>
        public string ExecuteTasks(string command)
        {

            string url = CombineUrlPath(_url, "ExeTasks");
            Dictionary<string, object> values = new Dictionary<string, object>();
            values["Command"] = command;
            return GetContent(GetResponse(url, values, 600000));
        }
        #endregion
    }
}
