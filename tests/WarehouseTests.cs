/*
 * Checks the two download handlers and the TransferClient library against files written straight
 * into the warehouse folder. Handler tests post through a signed-in Site. Client tests first
 * assign FTPContext.FtpCode, a Base64 JSON object with the token, login URL and warehouse URL, and
 * then ask TransferClient for a client. FtpCode is a static property, so Client assigns it again
 * before each client is made. The last test shows that the assignment itself checks the code and
 * fills IsDTSOK and ServiceContext.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Kingdee.K3.PLM.OpenApi.FileService.Warehouse;
using Newtonsoft.Json;
using Xunit;

namespace Kingdee.K3.PLM.OpenApi.FileService.Tests
{
    public class WarehouseTests
    {
        readonly Site site = new Site();
        /// <summary>
        /// Each instance gets distinct bytes from a new Guid, so a file read back can only match
        /// the one this test wrote.
        /// </summary>
        readonly byte[] content = Encoding.UTF8.GetBytes("drawing " + Guid.NewGuid());

        /// <summary>
        /// Serializes to JSON and Base64-encodes the UTF-8 bytes, so new { UserToken = "t" }
        /// becomes the Base64 of {"UserToken":"t"}.
        /// </summary>
        static string FtpCode(object code)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(code)));
        }

        static TransferClient Client()
        {
            // FtpCode is assigned before GetClient is called.
            FTPContext.FtpCode = FtpCode(new { UserToken = "token", LoginUrl = Site.Url, WarehouseUrl = Site.WarehouseUrl });
            return TransferClient.GetClient("fps");
        }

        [Fact]
        public void DownloadFileHandlerGivesTheFilesBytesForAQueryOrABody()
        {
            string fileId = Site.AddWarehouseFile(content);

            // The id is sent once in the query string with an empty JSON body and once in the body
            // alone, and both must give the same Base64 data.
            var byQuery = site.Post("DownloadFileHandler.ashx?fileId=" + fileId, new { });
            var byBody = site.Post("DownloadFileHandler.ashx", new { fileId });

            Assert.Equal(0, (int)byQuery["code"]);
            Assert.Equal(content, Convert.FromBase64String((string)byQuery["data"]));
            Assert.Equal(content, Convert.FromBase64String((string)byBody["data"]));
        }

        [Fact]
        public void DownloadBaseHandlerGivesADataUrlForEachFile()
        {
            string first = Site.AddWarehouseFile(content);
            // The bytes 1, 2, 3 encode to AQID, which is used literally below.
            string second = Site.AddWarehouseFile(new byte[] { 1, 2, 3 });

            var answer = site.Post("DownloadBaseHandler.ashx", new { fileId = first + "," + second });

            Assert.Equal(0, (int)answer["code"]);
            // Each comma-separated id maps, in the same order, to a data URL with an image/png
            // prefix whatever the content is.
            Assert.Equal(new[] { "data:image/png;base64," + Convert.ToBase64String(content), "data:image/png;base64,AQID" },
                answer["data"].Select(d => (string)d));
        }

        [Fact]
        public void AMissingOrEmptyFileIdIsAParameterError()
        {
            // An empty id, a missing key and a whitespace id all give the parameter error.
            foreach (var answer in new[]
            {
                site.Post("DownloadFileHandler.ashx", new { fileId = "" }),
                site.Post("DownloadBaseHandler.ashx", new { }),
                site.Post("DownloadBaseHandler.ashx", new { fileId = " " }),
            })
            {
                Assert.Equal(1, (int)answer["code"]);
                Assert.Equal("参数错误！", (string)answer["msg"]);
            }
        }

        [Fact]
        public void AnIdTheWarehouseDoesNotHoldIsAnError()
        {
            string missing = Site.NewName("missing");
            foreach (var answer in new[]
            {
                site.Post("DownloadFileHandler.ashx", new { fileId = missing }),
                site.Post("DownloadBaseHandler.ashx", new { fileId = Site.AddWarehouseFile(content) + "," + missing }),
            })
            {
                Assert.Equal(1, (int)answer["code"]);
                Assert.Contains("没有找到(" + missing + ")对应的数据", (string)answer["msg"]);
            }
        }

        [Fact]
        public void TheClientReadsCopiesAndAsksTheWarehouse()
        {
            string fileId = Site.AddWarehouseFile(content);
            var client = Client();

            Assert.True(client.IsConnected());
            Assert.Equal(content, client.DownloadByte(fileId));
            // DownloadBase64 accepts the id wrapped as data<id>.pdm and returns the same bytes as
            // Base64.
            Assert.Equal(Convert.ToBase64String(content), client.DownloadBase64("data" + fileId + ".pdm"));
            var stream = new MemoryStream();
            client.DownloadFileStream(stream, fileId);
            Assert.Equal(content, stream.ToArray());
            string local = Path.GetTempFileName();
            // Only a free temp path is wanted, so the empty file is deleted before the download
            // creates it.
            File.Delete(local);
            string err = null;
            // The path-like, upper-case form /files/data<id>.PDM also resolves to the file, and
            // err stays null on success.
            client.DownloadFile(local, "/files/data" + fileId + ".PDM", ref err);
            Assert.Null(err);
            Assert.Equal(content, File.ReadAllBytes(local));
            // Downloading to the same path again by bare id overwrites the file with the same
            // content.
            client.DownloadFile(local, fileId, ref err);
            Assert.Equal(content, File.ReadAllBytes(local));
            // The file time comes back as text in yyyy-MM-dd HH:mm:ss form.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", client.GetFileTime(fileId));
            string copy = Site.NewName("copy");
            // FtpCopyFile returns the number of bytes copied, and the copy can then be read under
            // its new id.
            Assert.Equal(content.Length, client.FtpCopyFile(fileId, copy));
            Assert.Equal(content, client.DownloadByte(copy));
            Assert.Equal("OK", client.ExecuteTask("convert"));
        }

        [Fact]
        public void TheClientGivesNothingForAnIdTheWarehouseDoesNotHold()
        {
            var client = Client();
            string missing = Site.NewName("missing");

            Assert.Null(client.DownloadByte(missing));
            string err = null;
            // A missing id does not throw. It is reported through err, which starts with ERR: and
            // names the id.
            client.DownloadFile(Path.GetTempFileName(), missing, ref err);
            Assert.StartsWith("ERR:", err);
            Assert.Contains(missing, err);
        }

        [Fact]
        public void FtpCodeNeedsATokenAndALoginUrlAndKeepsDtsOk()
        {
            // FtpCode is checked when it is assigned, and a plain Exception is thrown when
            // UserToken is absent.
            var noToken = Assert.Throws<Exception>(() => FTPContext.FtpCode = FtpCode(new { LoginUrl = Site.Url, WarehouseUrl = Site.WarehouseUrl }));
            Assert.Equal("没有提供凭证！", noToken.Message);
            var noLoginUrl = Assert.Throws<Exception>(() => FTPContext.FtpCode = FtpCode(new { UserToken = "t", WarehouseUrl = Site.WarehouseUrl }));
            Assert.Equal("没有提供站点地址！", noLoginUrl.Message);

            // The DTSOK value in the code sets IsDTSOK.
            FTPContext.FtpCode = FtpCode(new { UserToken = "t", LoginUrl = Site.Url, WarehouseUrl = Site.WarehouseUrl, DTSOK = false });
            Assert.False(FTPContext.IsDTSOK);
            FTPContext.FtpCode = FtpCode(new { UserToken = "t", LoginUrl = Site.Url, WarehouseUrl = Site.WarehouseUrl, DTSOK = true, LoginType = "2" });
            Assert.True(FTPContext.IsDTSOK);
            // ServiceContext is a query string of LoginUrl, UserToken and LoginType in that order,
            // and neither WarehouseUrl nor DTSOK is part of it.
            Assert.Equal("LoginUrl=" + Site.Url + "&UserToken=t&LoginType=2", FTPContext.ServiceContext);
        }
    }
}
