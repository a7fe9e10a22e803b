/*
 * Wraps client identification: eGetClientIdent fetches an ident by machine name and caches the
 * returned clients, eGetClientIdentList reports their labels, and eGetClientIdentWithRemove passes
 * one cached client back by index and replaces the cache.
 */
using Gardalia.Objects;

namespace Gardalia.Mac {
    public class GetClientIdent : Command {
        private CommandType commandType;

        /// <summary>
        /// Static, so it is shared by every instance: the list and remove commands read what the
        /// last ident call on any instance stored.
        /// </summary>
        private static Client[] clients = null;

        public GetClientIdent(CommandType type) {
            this.commandType = type;
        }

        public override int Execute() {
            switch (commandType) {
                case CommandType.eGetClientIdent:
                    {
                        ClientIdentResponse response = LanveVan.Startup.GetClientIdent(parameters["MachineName"].ToString(), null);

                        clients = response.ExistingClients;

                        return (int) response.Result;
                    }

                case CommandType.eGetClientIdentWithRemove:
                    {
                        int identifier = (int) parameters["identifier"];

                        // An index at or past the end returns 0 without calling Startup; with
                        // three cached clients, identifier 3 gives 0.
                        if (identifier >= clients.Length) {
                            return 0;
                        }

                        Client client = clients[identifier];

                        if (client == null) {
                            return 0;
                        }

                        ClientIdentResponse response = LanveVan.Startup.GetClientIdent(parameters["MachineName"].ToString(), client);

                        clients = response.ExistingClients;

                        return (int) response.Result;
                    }
            }

            return 0;
        }

        public override string[] ExecuteArrayResponse() {
            switch (commandType) {
                case CommandType.eGetClientIdentList:
                    return GetGetClientIdentList();
            }

            return null;
        }

        private string[] GetGetClientIdentList() {
            if (clients == null) {
                return new string[0];
            }

            // Otherwise, build a list of the client names
            string[] returnStrings = new string[clients.Length];

            int pos = 0;
            foreach (Client client in clients) {
                // A null slot becomes an empty string instead of being dropped, so each position
                // still matches the identifier the remove command indexes with.
                returnStrings[pos] = client != null ? client.Label : string.Empty;

                ++pos;
            }

            return returnStrings;
        }
    }
}
