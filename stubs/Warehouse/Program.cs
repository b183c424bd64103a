// Stand-in for the host's file warehouse: a small HTTP server that keeps files in one folder, each
// under its file id, and answers the requests the warehouse client (src/Warehouse/HttpProxy.cs)
// sends: a POST to <url>/<name> whose values come base64-encoded in headers. It converts and runs
// nothing: CheckDTS, DTSFile and ExeTasks get plain answers.
//   mono Kingdee.WarehouseStub.exe http://127.0.0.1:8091/ <folder>
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Kingdee.WarehouseStub
{
    public static class Program
    {
        static string folder;

        public static void Main(string[] args)
        {
            folder = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(folder);
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Warehouse at " + args[0] + ", files in " + folder);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    context.Response.StatusDescription = e.GetType().Name;
                }
                context.Response.Close();
            }
        }

        /// <summary>A header value, base64 of UTF-8 as the client sends it.</summary>
        static string Value(HttpListenerRequest request, string name)
        {
            string value = request.Headers[name];
            return value == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        /// <summary>The stored file of the id in the header; ids are plain names in the folder.</summary>
        static FileInfo File(HttpListenerRequest request, string name)
        {
            return new FileInfo(Path.Combine(folder, Path.GetFileName(Value(request, name))));
        }

        static void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string text;
            switch (Path.GetFileName(request.Url.AbsolutePath))
            {
                case "Test":
                    text = "ok";
                    break;
                case "FileTimeStamp":
                    var stamped = File(request, "FileId");
                    text = stamped.Exists ? stamped.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss") : "";
                    break;
                case "GetHash":
                    var hashed = File(request, "FileID");
                    text = "-1";
                    if (hashed.Exists)
                    {
                        using (var md5 = MD5.Create())
                        using (var stream = hashed.OpenRead())
                        {
                            text = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
                        }
                    }
                    break;
                case "GetLength":
                    var measured = File(request, "FileID");
                    text = measured.Exists ? measured.Length.ToString() : "-1";
                    break;
                case "Download":
                    var file = File(request, "FileID");
                    if (!file.Exists)
                    {
                        response.StatusCode = 404;
                        return;
                    }
                    using (var stream = file.OpenRead())
                    {
                        stream.Position = long.Parse(Value(request, "Offset") ?? "0");
                        stream.CopyTo(response.OutputStream);
                    }
                    return;
                case "Copy":
                    var source = File(request, "SourceFileID");
                    text = source.Exists ? source.CopyTo(File(request, "DestinationFileID").FullName, true).Length.ToString() : "-1";
                    break;
                case "Flush":
                    var temp = File(request, "TempFileName");
                    var target = File(request, "FileID");
                    text = "0";
                    if (temp.Exists)
                    {
                        target.Delete();
                        temp.MoveTo(target.FullName);
                        text = "1";
                    }
                    break;
                case "CheckDTS":
                    text = "0";
                    break;
                case "DTSFile":
                    text = "";
                    break;
                case "ExeTasks":
                    text = "OK";
                    break;
                default:
                    response.StatusCode = 404;
                    return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
