/*
 * Works out a connection's access level from its authentication data, with Player as the default.
 * The host's own connection, or any connection when UO_DEV_CONSOLE is "1", is raised to
 * Administrator.
 */
using System;
using Mirror;
using UOClone.Shared;
namespace UOClone.Server
{
    public static class Access
    {
        public static AccessLevel Of(NetworkConnectionToClient conn)
        {
            AccessLevel level = conn?.authenticationData is UOAuthenticator.AuthData a ? a.Access : AccessLevel.Player;
            // Levels above Administrator are left as they are; only lower levels are raised.
            if (conn != null && (conn == NetworkServer.localConnection || DevOverride) && level < AccessLevel.Administrator)
                return AccessLevel.Administrator;
            return level;
        }

        public static bool AtLeast(NetworkConnectionToClient conn, AccessLevel min) => Of(conn) >= min;

        /// <summary>
        /// This is read once, when the class is initialized, so changing the variable later has no
        /// effect.
        /// </summary>
        public static readonly bool DevOverride = Environment.GetEnvironmentVariable("UO_DEV_CONSOLE") == "1";
    }
}
