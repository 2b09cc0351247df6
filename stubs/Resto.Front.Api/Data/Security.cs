// Stand-in for the host program's SDK: users, roles and credentials, written from the plug-in's calls.
using System;

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        string CellPhone { get; }
        /// <summary>Whether the user's personal session is open.</summary>
        bool IsSessionOpen { get; }
    }

    public interface IRole
    {
        string Name { get; }
    }

    /// <summary>Proof of an authentication (PIN or user); operations are made on its behalf.</summary>
    public interface ICredentials
    {
    }
}
