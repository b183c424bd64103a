/*
 * Implements the transfer client over HTTP: it turns a warehouse path into a file ID and hands
 * each operation to a new HttpProxy. Each proxy that GetProxy makes is kept in _proxies so
 * Interrupt can abort them all later, and that list only grows while the client lives. The
 * download methods share one ID rule: take the file name, and if everything from its first dot
 * equals .PDM, drop that tail and any leading "data" prefix. Most failures are caught and returned
 * as an "ERR:" message through LastMessage, a ref argument, a null or an empty result, instead of
 * being thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace Kingdee.K3.PLM.OpenApi.FileService.Warehouse
{
    public class HttpClient : TransferClient
    {
        /// <summary>
        /// Holds every proxy handed out by GetProxy so that Interrupt can reach it; entries are
        /// never removed.
        /// </summary>
        List<HttpProxy> _proxies = new List<HttpProxy>();
        public HttpClient(string host, string ctx,string tokenKey):base(host,ctx,tokenKey)
        {
        }

        /// <summary>
        /// Asks each recorded proxy to stop and abort its requests, and swallows an exception from
        /// one proxy so the remaining ones are still interrupted.
        /// </summary>
        public override void Interrupt()
        {
            foreach (HttpProxy proxy in _proxies)
            {
                try
                {
                    proxy.Interrupt();
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// The bindEvent argument is not read. Each call builds a new proxy from the inherited
        /// Host, Context and TokenKey and records it before returning it.
        /// </summary>
        protected HttpProxy GetProxy(bool bindEvent)
        {
            HttpProxy proxy = new HttpProxy(Host, Context,TokenKey);
            _proxies.Add(proxy);
            return proxy;
        }

        public override void DownloadFileStream(Stream stream, string ftpPath)
        {
            // Only the last path segment becomes the ID. Example: for "a/b/data123.pdm" the file
            // name is "data123.pdm". Its ".pdm" tail matches in any case, which gives "data123",
            // and cutting the leading "data" leaves "123" as the ID that is sent.
            string id = System.IO.Path.GetFileName(ftpPath);
            //去掉pdm后缀
            string fileID = id;
            // The first dot must not be the first character, and the whole tail from that dot must
            // equal .PDM, so "x.tar.pdm" keeps its full name as the ID.
            if (id.IndexOf(".") > 0 && id.Substring(id.IndexOf(".")).ToUpper() == ".PDM")
            {
                fileID = id.Substring(0, id.IndexOf("."));
                //去除dataxxx
                if (fileID.ToLower().IndexOf("data") == 0)
                {
                    fileID = fileID.Substring(4);
                }
            }
            try
            {
                HttpProxy proxy = GetProxy(true);
                int tryTime = 0;
                string lastMessage = string.Empty;
                // A success breaks out of the loop and every exception is rethrown below, so this
                // method makes a single attempt.
                while (tryTime < 100)
                {
                    try
                    {
                        proxy.DownloadStream(stream, fileID);
                        break;
                    }
                    catch (Exception exp)
                    {
                        string err = exp.Message;
                        // A message carrying the "[Base64]" marker is decoded: the last eight
                        // characters (the marker's length) are dropped and the rest is read as
                        // Base64 of UTF-8 text.
                        if (err.IndexOf("[Base64]") >= 0)
                        {
                            err = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(err.Substring(0, err.Length - "[Base64]".Length)));
                        }
                        throw new Exception(err);
                    }
                }
                if (tryTime >= 100)
                {
                    throw new Exception(lastMessage);
                }
            }
            catch (Exception exp)
            {
                // On any failure the localized prefix and the error text are written into the
                // caller's stream as its content. Closing the writer also closes the caller's
                // stream.
                System.IO.StreamWriter sw = new StreamWriter(stream);
                sw.Write(ResManager.LoadKDString("浏览文件出现错误:", "0034086000016148", SubSystemType.PLM) + exp.Message);
                sw.Flush();
                sw.Close();
                this.LastMessage = "ERR:" + exp.Message;
            }
        }
        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="localPath"></param>
        /// <param name="ftpPath"></param>
        /// <param name="err">成功时不变，失败时为错误信息</param>
        public override void DownloadFile(string localPath, string ftpPath, ref string err)
        {
            string id = System.IO.Path.GetFileName(ftpPath);
            //去掉pdm后缀
            string fileID = id;
            if (id.IndexOf(".") > 0 && id.Substring(id.IndexOf(".")).ToUpper() == ".PDM")
            {
                fileID = id.Substring(0, id.IndexOf("."));
                //去除dataxxx
                if (fileID.ToLower().IndexOf("data") == 0)
                {
                    fileID = fileID.Substring(4);
                }
            }

            try
            {
                HttpProxy proxy = GetProxy(true);
                int tryTime = 0;
                string lastMessage = string.Empty;
                // Only messages that look like timeouts or broken transport connections, in
                // English or as localized resource strings, are retried. Each retry waits one
                // second, up to 100 retries; any other error is rethrown and ends the loop at
                // once.
                while (tryTime < 100)
                {
                    try
                    {
                        proxy.Download(localPath, fileID);
                        break;
                    }
                    catch (Exception exp)
                    {
                        lastMessage = exp.Message;
                        if (lastMessage.Contains("timed out") || lastMessage.Contains("transport connection") || lastMessage.Contains(ResManager.LoadKDString("传输连接", "0034086000016149", SubSystemType.PLM)) || lastMessage.Contains(ResManager.LoadKDString("操作终止", "0034086000016150", SubSystemType.PLM)) || lastMessage.Contains(ResManager.LoadKDString("超时", "0034086000016151", SubSystemType.PLM)))
                        {
                            Thread.Sleep(1000);
                            tryTime += 1;
                        }
                        else
                        {
                            throw new Exception(exp.Message);
                        }
                    }
                }
                // This is reached only after 100 retryable failures in a row, and the last such
                // message becomes the error.
                if (tryTime >= 100)
                {
                    throw new Exception(lastMessage);
                }
            }
            catch (Exception exp)
            {
                // On success err is left untouched; on failure it gets the "ERR:" message, which
                // is also copied to LastMessage.
                err = "ERR:" + exp.Message;
                this.LastMessage = err;
            }
        }


        public override byte[]  DownloadByte(string ftpPath)
        {
            string id = System.IO.Path.GetFileName(ftpPath);
            //去掉pdm后缀
            string fileID = id;
            if (id.IndexOf(".") > 0 && id.Substring(id.IndexOf(".")).ToUpper() == ".PDM")
            {
                fileID = id.Substring(0, id.IndexOf("."));
                //去除dataxxx
                if (fileID.ToLower().IndexOf("data") == 0)
                {
                    fileID = fileID.Substring(4);
                }
            }

            try
            {
                HttpProxy proxy = GetProxy(true);
                int tryTime = 0;
                string lastMessage = string.Empty;
                while (tryTime < 100)
                {
                    try
                    {
                        // Returns the bytes directly on success. A proxy error is decoded if it
                        // carries the marker, stored in LastMessage, and null is returned instead
                        // of throwing.
                        return proxy.DownloadByte(fileID);
                    }
                    catch (Exception exp)
                    {
                        string err = exp.Message;
                        if (err.IndexOf("[Base64]") >= 0)
                        {
                            err = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(err.Substring(0, err.Length - "[Base64]".Length)));
                        }
                        this.LastMessage = "ERR:" + err;
                        return null;
                    }
                }
                if (tryTime >= 100)
                {
                    return null;
                }
            }
            catch (Exception exp)
            {
                this.LastMessage = "ERR:" + exp.Message;
                return null;
            }

            return null;
        }



        public override string DownloadBase64(string ftpPath)
        {
            // Stays empty on failure, so the caller gets an empty string together with an "ERR:"
            // LastMessage.
            string result = "";

            string id = System.IO.Path.GetFileName(ftpPath);
            //去掉pdm后缀
            string fileID = id;
            if (id.IndexOf(".") > 0 && id.Substring(id.IndexOf(".")).ToUpper() == ".PDM")
            {
                fileID = id.Substring(0, id.IndexOf("."));
                //去除dataxxx
                if (fileID.ToLower().IndexOf("data") == 0)
                {
                    fileID = fileID.Substring(4);
                }
            }

            try
            {
                HttpProxy proxy = GetProxy(true);
                int tryTime = 0;
                string lastMessage = string.Empty;
                while (tryTime < 100)
                {
                    try
                    {
                        result = proxy.DownloadBase64(fileID);
                        break;
                    }
                    catch (Exception exp)
                    {
                        string err = exp.Message;
                        if (err.IndexOf("[Base64]") >= 0)
                        {
                            err = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(err.Substring(0, err.Length - "[Base64]".Length)));
                        }
                        throw new Exception(err);

                    }
                }
                if (tryTime >= 100)
                {
                    throw new Exception(lastMessage);
                }
                return result;
            }
            catch (Exception exp)
            {
                this.LastMessage = "ERR:" + exp.Message;
                return result;
            }
        }
        /// <summary>
        /// Any exception, such as an unreachable server or a non-OK status, is reported as not
        /// connected.
        /// </summary>
        public override bool IsConnected()
        {
            try
            {
                HttpProxy proxy = GetProxy(false);
                return proxy.IsConnected();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the same ID rule as the download methods, but splits on both "/" and "\\" by
        /// hand and tests the prefix with StartsWith. Example: "dir\\DATA9.PDM" becomes
        /// "DATA9.PDM", then "DATA9", then "9".
        /// </summary>
        string GetFileId(string file)
        {
            if (file.IndexOf("/") >= 0)
            {
                file = file.Substring(file.LastIndexOf("/") + 1);
            }
            if (file.IndexOf("\\") >= 0)
            {
                file = file.Substring(file.LastIndexOf("\\") + 1);
            }
            string id = file;
            //去掉pdm后缀
            int dotIndex = id.IndexOf(".");
            if (dotIndex > 0)
            {
                string suffix = file.Substring(dotIndex).ToUpper();
                if (suffix == ".PDM")
                {
                    id = id.Substring(0, dotIndex);
                    //去除dataxxx
                    if (id.StartsWith("data", StringComparison.OrdinalIgnoreCase))
                    {
                        id = id.Substring(4);
                    }
                }
            }
            return id;
        }
        /// <summary>
        /// Unlike the other operations, errors here are not caught and reach the caller.
        /// </summary>
        public override string GetFileTime(string file)
        {
            HttpProxy proxy = GetProxy(false);
            return proxy.GetFileTimeStamp(GetFileId(file));
        }

        /// <summary>
        /// The from and to values are passed unchanged, with no ID conversion. Any exception yields
        /// 0, while the proxy itself returns -1 for a reply it cannot parse.
        /// </summary>
        public override long FtpCopyFile(string from, string to)
        {
            try
            {
                HttpProxy proxy = GetProxy(false);
                return proxy.FtpCopyFile(from, to);

            }
            catch
            {
                return 0;
            }
        }

        public override string ExecuteTask(string command)
        {
            try
            {
                HttpProxy proxy = GetProxy(false);
                return proxy.ExecuteTasks(command);

            }
            catch (Exception e)
            {
                // A failure comes back as text: "ERR:" plus the message and, when there is one,
                // the inner exception's message in parentheses.
                return "ERR:" + e.Message + (e.InnerException != null ? "(" + e.InnerException.Message + ")" : "");
            }
        }
    }
}
