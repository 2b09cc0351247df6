using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.ZenbeNo.Consts;

namespace Resto.Front.Api.ZenbeNo.Helpers
{
    public static class UserPermissionsHelper
    {
        /// <summary>
        /// True when the user has at least one permission of PermissionsToAssignOrder.
        /// </summary>
        public static bool UserHasPermissionToAssignOrder(IUser user, IOperationService operationService)
        {
            return IikoPermissions.PermissionsToAssignOrder.Any(p => operationService.HasPermission(user, p));
        }

        /// <summary>
        /// Users with an open personal session who may take an order.
        /// </summary>
        public static IEnumerable<IUser> GetUsersToAssignOrder(IOperationService operationService)
        {
            return operationService.GetUsers(false)
                .Where(u => u.IsSessionOpen && UserHasPermissionToAssignOrder(u, operationService));
        }
    }
}
