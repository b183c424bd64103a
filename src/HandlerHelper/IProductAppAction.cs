/*
 * Declares a single-method contract that runs an action from a PLMContext and posted name-value
 * parameters and returns a string.
 */
using System.Collections.Generic;
using Kingdee.K3.PLM.Common.Core.BOSBridge;

namespace Kingdee.K3.PLM.OpenApi.FileService.HandlerHelper
{
    public interface IProductAppAction
    {
        string DoAction(PLMContext ctx, Dictionary<string, object> postParams);
    }
}
