/*
 * Defines the abstract transfer client that callers use for warehouse file operations, and
 * GetClient, which always builds an HttpClient pointed at FTPContext.WarehouseUrl with
 * FTPContext.ServiceContext and the caller's token. It stores the connection settings that
 * subclasses pass on to their proxies, plus a LastMessage that only subclasses can set. Its three
 * events combine handlers without locking through Interlocked.CompareExchange. The raising helpers
 * swallow handler exceptions, and the temp-file helpers send one-entry dictionaries through
 * OnExchangeData.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.Resource;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Kingdee.K3.PLM.OpenApi.FileService.Warehouse
{
    public abstract class TransferClient
    {
        public const string TEMP_FILE_PATH_KEY = "TempFilePath";
        public const string TEMP_FILE_LIST_KEY = "TempFileListPath";

        /// <summary>
        /// 中止传输
        /// </summary>
        public abstract void Interrupt();

        #region Method
        /// <summary>
        /// 是否已经连接
        /// </summary>
        /// <returns></returns>
        public abstract bool IsConnected();

        /// <summary>
        /// 获取指定文件的时间戳
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public abstract string GetFileTime(string file);

        /// <summary>
        /// 下载方法
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="ftpPath"></param>
        public abstract void DownloadFileStream(System.IO.Stream stream, string ftpPath);

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="localPath"></param>
        /// <param name="ftpPath"></param>
        /// <param name="err"></param>
        public abstract void DownloadFile(string localPath, string ftpPath, ref string err);

        public abstract string DownloadBase64(string ftpPath);

        public abstract byte[] DownloadByte(string ftpPath);

        /// <summary>
        /// 复制文件
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <returns></returns>
        public abstract long FtpCopyFile(string from, string to);

        public abstract string ExecuteTask(string command);
        #endregion

        /// <summary>
        /// Set by the constructor; HttpClient reads Context, TokenKey and Host whenever it builds a
        /// proxy.
        /// </summary>
        public string Context { get; protected set; }
        public string TokenKey { get; protected set; }
        public string Host { get; protected set; }
        /// <summary>
        /// Protected buffer size of 10 KB (1024 * 10 bytes) for subclasses to use.
        /// </summary>
        protected int bufferSize = 1024 * 10;

        /// <summary>
        /// 访问类型
        /// </summary>
        public int AccessorType = 1;

        /// <summary>
        /// 全局标识
        /// </summary>
        public string GlobalIdentity = string.Empty;

        public string FileTag = string.Empty;
    
        /// <summary>
        /// 上下文传输状态变化事件
        /// </summary>
        /// <param name="status"></param>
        public delegate void FtpStateChange(
            string status);

        public delegate void ProgressChange(int finishedRate);
        public delegate void BytesChange(long pos);
        private FtpStateChange OnStateChangeHandle;

        public delegate void FtpTaskEnd(string status);

        public delegate void SetExchangeDataHandle(Dictionary<string, object> data);
        private FtpTaskEnd OnTaskEndHandle;
        private SetExchangeDataHandle OnExchangeDataHandle;


        public TransferClient(string host, string serviceContext, string tokenKey)
        {
            Host = host;
            Context = serviceContext;
            TokenKey = tokenKey;
        }
        /// <summary>
        /// 上下文状态变化通知
        /// </summary>
        public virtual event FtpStateChange OnStateChange
        {
            // Subscribes without a lock: it reads the current delegate, builds the combined one,
            // and stores it only if no other thread changed the field meanwhile. Otherwise it
            // retries with the value that CompareExchange returned.
            add
            {
                FtpStateChange current = OnStateChangeHandle;
                FtpStateChange original;
                do
                {
                    original = current;
                    FtpStateChange combined = (FtpStateChange)Delegate.Combine(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref OnStateChangeHandle, combined, original);
                }
                while (!ReferenceEquals(current, original));
            }
            // Uses the same retry pattern with Delegate.Remove; removing a handler that was never
            // added leaves the chain unchanged.
            remove
            {
                FtpStateChange current = OnStateChangeHandle;
                FtpStateChange original;
                do
                {
                    original = current;
                    FtpStateChange reduced = (FtpStateChange)Delegate.Remove(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref OnStateChangeHandle, reduced, original);
                }
                while (!ReferenceEquals(current, original));
            }
        }
        /// <summary>
        /// Exceptions from handlers are swallowed, and when one handler throws, the handlers after
        /// it in the chain are skipped.
        /// </summary>
        protected virtual void StateChange(string status)
        {
            if (OnStateChangeHandle != null)
            {
                try
                {
                    OnStateChangeHandle(status);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 获取传输客户端
        /// </summary>
        /// <param name="plmData"></param>
        /// <returns></returns>
        public static TransferClient GetClient(Dictionary<string, object> plmData)
        {
            // TokenKey is required: a missing key throws KeyNotFoundException and a non-string
            // value throws InvalidCastException. When present, AccessorType must be a boxed int
            // and GlobalIdentity a string; when absent they default to 1 and an empty string.
            string tokenKey = (string)plmData["TokenKey"];
            int accessorType = 1;
            string globalIdentity = "";

            if(plmData.ContainsKey("AccessorType"))
            {
                accessorType = (int)plmData["AccessorType"];
            }
            if(plmData.ContainsKey("GlobalIdentity"))
            {
                globalIdentity = (string)plmData["GlobalIdentity"];
            }
            //客户端-》http服务器
            HttpClient c = new HttpClient(FTPContext.WarehouseUrl, FTPContext.ServiceContext,tokenKey);
            c.AccessorType = accessorType;
            c.GlobalIdentity = globalIdentity;
            return c;
        }

        /// <summary>
        /// Leaves AccessorType and GlobalIdentity at their defaults of 1 and an empty string.
        /// </summary>
        public static TransferClient GetClient(string tokenKey)
        {
            //客户端-》http服务器
            HttpClient c = new HttpClient(FTPContext.WarehouseUrl, FTPContext.ServiceContext,tokenKey);
            return c;
        }

        public virtual event FtpTaskEnd OnTaskEnd
        {
            // Uses the same lock-free combine loop as OnStateChange.
            add
            {
                FtpTaskEnd current = OnTaskEndHandle;
                FtpTaskEnd original;
                do
                {
                    original = current;
                    FtpTaskEnd combined = (FtpTaskEnd)Delegate.Combine(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref OnTaskEndHandle, combined, original);
                }
                while (!ReferenceEquals(current, original));
            }
            remove
            {
                FtpTaskEnd current = OnTaskEndHandle;
                FtpTaskEnd original;
                do
                {
                    original = current;
                    FtpTaskEnd reduced = (FtpTaskEnd)Delegate.Remove(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref OnTaskEndHandle, reduced, original);
                }
                while (!ReferenceEquals(current, original));
            }
        }

        #region protected method

        /// <summary>
        /// Like StateChange, it swallows handler exceptions, which stops the rest of the chain.
        /// </summary>
        protected virtual void TaskEnd(string status)
        {
            if (OnTaskEndHandle != null)
            {
                try
                {
                    OnTaskEndHandle(status);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// 交换数据事件
        /// </summary>
        public virtual event SetExchangeDataHandle OnExchangeData
        {
            // Uses the same lock-free combine and remove loops as the other two events.
            add
            {
                SetExchangeDataHandle current = OnExchangeDataHandle;
                SetExchangeDataHandle original;
                do
                {
                    original = current;
                    SetExchangeDataHandle combined = (SetExchangeDataHandle)Delegate.Combine(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref OnExchangeDataHandle, combined, original);
                }
                while (!ReferenceEquals(current, original));
            }
            remove
            {
                SetExchangeDataHandle current = OnExchangeDataHandle;
                SetExchangeDataHandle original;
                do
                {
                    original = current;
                    SetExchangeDataHandle reduced = (SetExchangeDataHandle)Delegate.Remove(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref OnExchangeDataHandle, reduced, original);
                }
                while (!ReferenceEquals(current, original));
            }
        }
        #endregion
        /// <summary>
        /// HttpClient sets this only on failure and never resets it on success, so it can still
        /// hold the error from an earlier call.
        /// </summary>
        private string lastMessage = string.Empty;
        /// <summary>
        /// 最后错误消息
        /// </summary>
        public string LastMessage
        {
            get
            {
                return lastMessage;
            }
            protected set
            {
                lastMessage = value;
            }
        }

        /// <summary>
        /// 判断是否压缩文件
        /// </summary>
        /// <param name="plmDataFile"></param>
        /// <returns></returns>
        protected bool IsPackFile(string plmDataFile)
        {
            // Compares the file's first four bytes, read as an Int32 in the machine's byte order,
            // with a fixed signature. A file shorter than four bytes leaves the unread bytes zero,
            // and a file that cannot be opened throws.
            int flag = 0;
            using (System.IO.FileStream fs = new System.IO.FileStream(plmDataFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                byte[] b = new byte[4];
                fs.Read(b, 0, 4);
                flag = BitConverter.ToInt32(b, 0);
            }
            if (flag == 0x05045C61)
            {
                return true;
            }
            else
            {
                return false;
            }

        }
        /// <summary>
        /// 是否文件被占用
        /// </summary>
        /// <param name="vFileName"></param>
        /// <returns></returns>
        protected bool IsFileOpen(string vFileName)
        {
            // A missing file counts as not open. Otherwise the method tries to open it for reading
            // while allowing others to read and write, and any failure, including lack of
            // permission, counts as open.
            bool result = false;
            bool exists = System.IO.File.Exists(vFileName);
            if (exists)
            {
                try
                {
                    System.IO.FileStream fileStream = System.IO.File.Open(vFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    fileStream.Close();
                }
                catch
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Sends a one-entry dictionary with the TempFileListPath key to the OnExchangeData
        /// handlers; keys compare case-insensitively. Nothing is sent without subscribers, and
        /// handler exceptions are swallowed.
        /// </summary>
        protected void AddATempFileName(string tempFileName)
        {
            if (OnExchangeDataHandle != null)
            {
                Dictionary<string, object> data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                data.Add(TEMP_FILE_LIST_KEY, tempFileName);

                try
                {
                    OnExchangeDataHandle(data);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Works like AddATempFileName but uses the TempFilePath key.
        /// </summary>
        protected void SetTempFileName(string tempFileName)
        {
            if (OnExchangeDataHandle != null)
            {
                Dictionary<string, object> data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                data.Add(TEMP_FILE_PATH_KEY, tempFileName);

                try
                {
                    OnExchangeDataHandle(data);
                }
                catch
                {
                }
            }
        }
    }
}
