/*
 * Holds the user name and open ID that CloudHubUserManager.GetUserInfo reads from a light-app
 * ticket.
 */
namespace Kingdee.K3.PLM.OpenApi.FileService.Model
{
    public class CurrentUser
    {
        public string userName { get; set; }
        public string openId { get; set; }

    }
}
