using Mirror;
using UOClone.Persistence;
using UOClone.Shared;

namespace UOClone.Server
{
    /// <summary>Logs each connection in with an account name and password, checked against the
    /// save: an unknown name registers a new account, a known one must match its password. A
    /// refused connection is told why and closed.</summary>
    public sealed class UOAuthenticator : NetworkAuthenticator
    {
        /// <summary>Client to server: the login.</summary>
        public struct AuthRequestMessage : NetworkMessage
        {
            public string account;
            public string password;
        }

        /// <summary>Server to client: let in or not, and why not.</summary>
        public struct AuthResponseMessage : NetworkMessage
        {
            public bool ok;
            public string message;
        }

        /// <summary>What the server knows of a logged-in connection (its authenticationData).</summary>
        public sealed class AuthData
        {
            public long AccountId;
            public string AccountName;
            public AccessLevel Access;
            /// <summary>Null while the account has no character yet.</summary>
            public CharacterRecord Character;
        }

        /// <summary>The login this client sends, set by the login screen before it connects.</summary>
        public static string ClientAccount, ClientPassword;

        /// <summary>Why the last login was refused, for the login screen; null when it was not.</summary>
        public static string ClientError;

        public override void OnStartServer() =>
            NetworkServer.RegisterHandler<AuthRequestMessage>(OnAuthRequest, requireAuthentication: false);

        public override void OnStartClient() =>
            NetworkClient.RegisterHandler<AuthResponseMessage>(OnAuthResponse, requireAuthentication: false);

        /// <summary>The server waits for the client's request.</summary>
        public override void OnServerAuthenticate(NetworkConnectionToClient conn) { }

        public override void OnClientAuthenticate() =>
            NetworkClient.Send(new AuthRequestMessage { account = ClientAccount ?? "", password = ClientPassword ?? "" });

        private void OnAuthRequest(NetworkConnectionToClient conn, AuthRequestMessage msg)
        {
            // Without a save (a failed start, being stopped) there is nothing to check against.
            SqliteWorldRepository repo = UONetworkManager.Repository;
            if (repo == null) return;
            string account = (msg.account ?? "").Trim();
            LoginResult result = repo.Login(account, msg.password ?? "", out long id);
            if (result == LoginResult.WrongPassword)
            {
                conn.Send(new AuthResponseMessage { ok = false, message = $"Wrong password for account '{account}'." });
                ServerReject(conn);
                return;
            }
            conn.authenticationData = new AuthData
            {
                AccountId = id,
                AccountName = account,
                Access = repo.AccessLevelOf(id),
                Character = result == LoginResult.Ok ? repo.GetCharacter(id) : null,
            };
            conn.Send(new AuthResponseMessage { ok = true, message = "" });
            ServerAccept(conn);
        }

        private void OnAuthResponse(AuthResponseMessage msg)
        {
            if (msg.ok)
            {
                ClientError = null;
                ClientAccept();
                return;
            }
            ClientError = msg.message;
            // The login screen, which shows the error, is drawn only while nothing runs: a host
            // refused its own login stops its server too.
            if (NetworkServer.active) NetworkManager.singleton.StopHost();
            else ClientReject();
        }
    }
}
