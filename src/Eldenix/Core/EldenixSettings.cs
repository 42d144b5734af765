namespace Eldenix.Core
{
    public sealed class EldenixSettings
    {
        public string LoginUrl;
        public string User;
        public string Password;
        /// <summary>Direct: the hub's own control feed. <c>wss://server/wsapi</c>.</summary>
        public string WebSocketUrl;
        /// <summary>Direct: the User from the portal.</summary>
        public string Identifier;
        /// <summary>Direct: the listenId from the portal.</summary>
        public string ProjectId;

        public bool IsDirect
        {
            get
            {
                // All three must be present.
                return !string.IsNullOrEmpty(Identifier) && !string.IsNullOrEmpty(ProjectId)
                    && !string.IsNullOrEmpty(WebSocketUrl);
            }
        }

        /// <summary>
        /// The three things the portal's 3rd party connection shows — what the configuration
        /// view asks of someone.
        ///
        /// The server takes the host, the port, or the complete address — port 443 becomes
        /// wss and 80 ws, any other port becomes an explicit port.
        /// </summary>
        public static EldenixSettings Direct(string server, int port, string user, string listenId)
        {
            server = (server ?? "").Trim();
            string address;
            // "://" must come after at least one character; a leading "://" is handled as a bare
            // host.
            if (server.IndexOf("://", System.StringComparison.Ordinal) > 0)
            {
                // Pasted whole — keep what was pasted.
                address = server;
            }
            else
            {
                var secure = port == 443 || port == 0;
                address = (secure ? "wss://" : "ws://") + server
                    + (secure || port == 80 ? "" : ":" + port) + "/wsapi";
            }
            return new EldenixSettings
            {
                WebSocketUrl = address,
                Identifier = (user ?? "").Trim(),   // "User" is what the portal calls it
                ProjectId = (listenId ?? "").Trim(),
            };
        }
    }
}
