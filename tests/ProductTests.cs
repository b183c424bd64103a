/*
 * Drives the product actions of the PLM handler end to end. Each test writes product rows, and
 * documents related to them, straight into the database through Site. It then posts one action
 * over HTTP and checks the JSON answer. Product ids are a random value plus a large offset, and
 * files and documents hang off those ids.
 */
using System.Linq;
using Xunit;

namespace Kingdee.K3.PLM.OpenApi.FileService.Tests
{
    public class ProductTests
    {
        [Fact]
        public void NotSignedInIsRefused()
        {
            // A session built with signIn false never calls the sign-in page, so the handler
            // answers with Result 1 and its refusal message instead of the usual code and msg
            // keys.
            var answer = new Site(signIn: false).Plm(new { actionName = "GetProductList" });
            Assert.Equal(1, (int)answer["Result"]);
            Assert.Equal("认证失败!", (string)answer["ErrorMessage"]);
        }

        [Fact]
        public void GetProductListPagesTheMatchesWithTheirFirstPicture()
        {
            // The search term is a new random name, so only the rows seeded below can match it. It
            // sits in the name of first, first+2 and first+3 and in the specification of first+1.
            string search = Site.NewName("lamp");
            long first = Site.NewId() + 3000000000L;
            Site.AddProduct(first, search + " one", "S1");
            Site.AddProduct(first + 1, "desk", search + " spec");
            Site.AddProduct(first + 2, search + " three", "S3");
            // This row matches the search but has a category other than AddProduct's default, and
            // the totalCount of 3 below shows that the list leaves it out.
            Site.AddProduct(first + 3, search + " not a product", "S4", categoryId: 1020000000000000005);
            // Product first+1 gets both a PNG and a PDF, and the second result's fileId is the
            // PNG's id, so the picture is the file chosen.
            Site.AddProductFile(first + 1, "pic" + first, "front.png");
            Site.AddProductFile(first + 1, "doc" + first, "manual.pdf");

            // Page 1 with pageCount 2 returns two of the three matches, expected as first and then
            // first+1.
            var answer = new Site().Plm(new { actionName = "GetProductList", search, page = 1, pageCount = 2 });

            Assert.Equal(0, (int)answer["code"]);
            Assert.Equal(3, (int)answer["data"]["totalCount"]);
            var products = answer["data"]["products"];
            Assert.Equal(2, products.Count());
            Assert.Equal(first.ToString(), (string)products[0]["FID"]);
            Assert.Equal(search + " one", (string)products[0]["extend"]["name"]);
            // Product first was given no files, so no picture id is reported for it.
            Assert.Null((string)products[0]["fileId"]);
            Assert.Equal("pic" + first, (string)products[1]["fileId"]);
        }
    
        [Fact]
        public void GetProductDetailGivesTheProductWithItsDocumentsAndPictures()
        {
            long id = Site.NewId() + 4000000000L;
            // The category id is derived from the product id so that the new category row gets its
            // own key, and its FCODE comes back as extend.type.
            long categoryId = 1010000000000000000L + id;
            Site.Exec("INSERT INTO T_PLM_CFG_CATEGORY (FID, FCODE) VALUES (@p0, 'LAMPS')", categoryId);
            Site.AddProduct(id, "desk lamp", "40W", categoryId);
            Site.AddProductFile(id, "pdf" + id, "manual.pdf");
            Site.AddProductFile(id, "xls" + id, "parts.xlsx");
            Site.AddProductFile(id, "png" + id, "front.png");

            var answer = new Site().Plm(new { actionName = "GetProductDetail", productId = id.ToString() });

            var product = answer["data"];
            Assert.Equal("P" + id, (string)product["code"]);
            Assert.Equal("desk lamp", (string)product["extend"]["name"]);
            Assert.Equal("40W", (string)product["extend"]["specification"]);
            // M-1 and V1 are the fixed model and build version that AddProduct writes for every
            // product.
            Assert.Equal("M-1", (string)product["extend"]["model"]);
            Assert.Equal("LAMPS", (string)product["extend"]["type"]);
            Assert.Equal("V1", (string)product["extend"]["version"]);
            // Sorting by name first keeps the assertions independent of the order the handler
            // returns files in.
            var files = product["files"].OrderBy(f => (string)f["name"]).ToList();
            // The PNG is missing from files and shows up only under pics, so documents and
            // pictures are split by file kind.
            Assert.Equal(new[] { "manual.pdf", "parts.xlsx" }, files.Select(f => (string)f["name"]));
            Assert.Equal(new[] { "pdf", "excle" }, files.Select(f => (string)f["type"]));
            Assert.Equal(new[] { "PDF文档", "excle文档" }, files.Select(f => (string)f["typeName"]));
            Assert.Equal("png" + id, (string)product["pics"].Single()["ID"]);
            Assert.Equal("png" + id, (string)product["fileId"]);
        }
    }
}
