/*
 * Generic response envelope for the open API: a numeric code, a message and any payload object.
 */
namespace Kingdee.K3.PLM.OpenApi.FileService.Model
{
    public class ReturnModel
    {
        public int code { get; set; }
        public string msg { get; set; }
        public object data { get; set; }
    }
}
