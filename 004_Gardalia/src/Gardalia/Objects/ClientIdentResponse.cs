namespace Gardalia.Objects
{
    /// <summary>
    /// The outcome of asking for a client ident, with the account's computers when there are too
    /// many of them.
    /// </summary>
    public class ClientIdentResponse
    {
        public ClientIdentResponse(ClientIdentResult result)
            : this(result, null)
        {
        }

        public ClientIdentResponse(ClientIdentResult result, Client[] existingClients)
        {
            Result = result;
            ExistingClients = existingClients;
        }

        public ClientIdentResult Result { get; private set; }

        public Client[] ExistingClients { get; private set; }
    }
}
