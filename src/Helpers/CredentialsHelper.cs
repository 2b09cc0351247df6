/*
 * Gets credentials for plugin operations: from the given user with a fresh Guid, or from the
 * settings PIN when no user is passed.
 */
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.ZenbeNo.Properties;
using System;

namespace Resto.Front.Api.ZenbeNo.Helpers
{
    public static class CredentialsHelper
    {
        public static ICredentials GetCredentials(IUser user = null)
        {
            return user != null ?
                PluginContext.Operations.AuthenticateByUser(user, Guid.NewGuid()) :
                PluginContext.Operations.AuthenticateByPin(Settings.Default.pin);
        }
    }
}
