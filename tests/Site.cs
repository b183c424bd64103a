/*
 * Gives the tests a client for the running site and direct access to its PostgreSQL database. Each
 * Site instance owns an HttpClient with its own cookie container, so the session cookie from the
 * sign-in call in the constructor goes along on every later Post from that instance. The static
 * helpers insert rows with positional parameters @p0, @p1 and so on. NewId and NewName supply
 * random keys for those rows. Parallel test execution is switched off for the whole assembly.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kingdee.K3.PLM.OpenApi.FileService.Tests
{
    /// <summary>The started site (run.sh) as the mobile app uses it, and its database for the test data.</summary>
    public class Site
    {
        /// <summary>
        /// PLM_URL overrides the site address when set, and otherwise the local default is used.
        /// </summary>
        public static readonly string Url = Environment.GetEnvironmentVariable("PLM_URL") ?? "http://127.0.0.1:8080";
        public const string WarehouseUrl = "http://127.0.0.1:8091/";
        const string Db = "Host=127.0.0.1;Username=plm;Password=plm;Database=plm";
        /// <summary>
        /// Random is not thread-safe, so NewId locks on this shared instance.
        /// </summary>
        static readonly Random random = new Random();
        /// <summary>
        /// Null properties are left out of request bodies, so optional keys the tests leave null
        /// are not sent at all.
        /// </summary>
        static readonly JsonSerializerSettings ignoreNulls = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        /// <summary>
        /// The cookie container holds this instance's session cookie, and other instances do not
        /// share it.
        /// </summary>
        readonly HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });

        /// <summary>A new site session, signed in through the host's sign-in stand-in unless told not to.</summary>
        public Site(bool signIn = true)
        {
            if (signIn)
            {
                // Waiting here makes sure the session cookie is set before the constructor
                // returns. User 100 is the same user that AddPerson maps open ids to.
                http.GetStringAsync(Url + "/MobileSignIn.ashx?userId=100").Wait();
            }
        }

        /// <summary>Posts the JSON body as a form (under Mono's System.Web, as the value of a nameless field).</summary>
        public JObject Post(string handler, object body)
        {
            // For new { fileId = "f1" }, the body sent is ={"fileId":"f1"} under the form content
            // type, and the JSON is not URL-encoded.
            var content = new StringContent("=" + JsonConvert.SerializeObject(body, ignoreNulls), Encoding.UTF8, "application/x-www-form-urlencoded");
            var response = http.PostAsync(Url + "/" + handler, content).Result;
            // The reply is parsed as a JSON object whatever the status code, so a non-JSON error
            // page makes JObject.Parse throw.
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        public JObject Plm(object body)
        {
            return Post("PLMHandler.ashx", body);
        }

        public static long NewId()
        {
            lock (random)
            {
                // Values run from 1 to int.MaxValue - 1, so ids are always positive and still fit
                // a long after the offsets the tests add.
                return random.Next(1, int.MaxValue);
            }
        }

        public static string NewName(string prefix)
        {
            return prefix + NewId();
        }

        public static void Exec(string sql, params object[] values)
        {
            Scalar(sql, values);
        }

        public static object Scalar(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection(Db))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection))
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        // Parameters are named p0, p1 and so on by position to match @p0 in the
                        // SQL, and a null value is sent as DBNull.
                        command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
                    }
                    // ExecuteScalar gives the first column of the first row, or null when there is
                    // none. Exec ignores this for INSERTs.
                    return command.ExecuteScalar();
                }
            }
        }

        /// <summary>A product (category in the product range) with its name, specification and model.</summary>
        public static void AddProduct(long id, string name, string specification, long categoryId = 1010000000000000001)
        {
            // The product is its own master (FMASTERID equals FID) and gets code P followed by its
            // id and build version V1. The product tests expect both back.
            Exec("INSERT INTO T_PLM_PDM_BASE (FID, FMASTERID, FCODE, FBUILDVER, FCATEGORYID, FISCHANGEOBJECT) VALUES (@p0, @p0, @p1, 'V1', @p2, 0)", id, "P" + id, categoryId);
            Exec("INSERT INTO T_PLM_PDM_BASE_L (FID, FLOCALEID, FNAME) VALUES (@p0, 2052, @p1)", id, name);
            Exec("INSERT INTO T_PLM_PDM_BASE_0 (FID, FSPECIFICATION, FMODEL) VALUES (@p0, @p1, 'M-1')", id, specification);
        }

        /// <summary>A document related to the product, holding one stored file.</summary>
        public static void AddProductFile(long productId, string fileId, string fileName)
        {
            // The document gets its own random id and a category other than the product default,
            // and T_PLM_PDM_BASE_D ties it to the file id.
            long documentId = NewId();
            Exec("INSERT INTO T_PLM_PDM_BASE (FID, FMASTERID, FCODE, FCATEGORYID, FISCHANGEOBJECT) VALUES (@p0, @p0, 'DOC', 1020000000000000001, 0)", documentId);
            Exec("INSERT INTO T_PLM_PDM_BASE_D (FID, FFILEID) VALUES (@p0, @p1)", documentId, fileId);
            // The product tests rely on the extension of this name, with .png landing under pics
            // and .pdf or .xlsx under files.
            Exec("INSERT INTO T_PLM_PDM_PHYSICALFILE (FFILEID, FFILENAME, FFILESIZETEXT) VALUES (@p0, @p1, '1KB')", fileId, fileName);
            // The product id goes in FID and the document id in FRELATEDOBJECT, which links the
            // document to the product.
            Exec("INSERT INTO T_PLM_CFG_RELATEDOBJECT (FID, FRELATEDOBJECT) VALUES (@p0, @p1)", productId, documentId);
        }

        /// <summary>Puts a file into the warehouse stand-in's folder under a new file id.</summary>
        public static string AddWarehouseFile(byte[] content)
        {
            // PLM_WAREHOUSE_DIR overrides the folder when set. Otherwise the path is resolved four
            // levels up from the test binaries into .run/warehouse.
            string folder = Environment.GetEnvironmentVariable("PLM_WAREHOUSE_DIR")
                ?? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.run/warehouse");
            string fileId = NewName("file");
            // The stored file is named by its id alone, with no extension.
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, fileId), content);
            return fileId;
        }

        /// <summary>A person in the mobile platform's directory stand-in.</summary>
        public static void AddPerson(string openId, string name, bool synchronized = true)
        {
            Exec("INSERT INTO T_STUB_PERSON (FOPENID, FNAME, FPHOTOURL) VALUES (@p0, @p1, @p2)", openId, name, "http://127.0.0.1/" + openId + ".png");
            // Only a synchronized person is mapped to user 100 in T_SEC_XTUSERMAP, and passing
            // false leaves the person unmapped.
            if (synchronized)
            {
                Exec("INSERT INTO T_SEC_XTUSERMAP (FOPENID, FUSERID) VALUES (@p0, 100)", openId);
            }
        }
    }
}
