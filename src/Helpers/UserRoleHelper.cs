using System;
using System.Linq;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.ZenbeNo.Properties;

namespace Resto.Front.Api.ZenbeNo.Helpers
{
    public static class UserRoleHelper
    {
        /// <summary>
        /// Role names from the comma-separated setting waiter_roles_names; empty when unset.
        /// </summary>
        public static string[] GetConfiguredRoleNames()
        {
            return (Settings.Default.waiter_roles_names ?? string.Empty)
                .Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
        }

        /// <summary>
        /// An empty list matches every user; names are compared ignoring case.
        /// </summary>
        public static bool UserHasRole(IUser user, string[] roleNames, IOperationService operations)
        {
            return roleNames.Length == 0
                   || operations.GetUserRoles(user).Any(r => roleNames.Contains(r.Name, StringComparer.CurrentCultureIgnoreCase));
        }
    }
}
