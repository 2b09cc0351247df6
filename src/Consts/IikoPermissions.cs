using System.Collections.Generic;

namespace Resto.Front.Api.ZenbeNo.Consts
{
    /// <summary>
    /// Codes of the front's user permissions that the plugin checks.
    /// </summary>
    public static class IikoPermissions
    {
        /// <summary>
        /// Any one of these lets a user take an order created by the plugin.
        /// </summary>
        public static readonly IEnumerable<string> PermissionsToAssignOrder = new[] { "ASSIGN_ORDER_TO_WAITER", "EDIT_OTHER_WAITERS_ORDERS" };
    }
}
