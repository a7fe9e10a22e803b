using BelleFen.Util.Api.WinNT;

namespace BelleFen.Authenticator.PrinterConfigurationProviders
{
    public class PrinterConfiguration
    {
        /// <summary>
        /// Model is not set here. Subclasses may assign it.
        /// </summary>
        protected PrinterConfiguration(string name, bool isLocal, string server)
        {
            Name = name;
            IsLocal = isLocal;
            Server = server;
        }

        public string Name { get; private set; }
        public string Model { get; protected set; }
        public bool IsLocal { get; private set; }
        public string Server { get; private set; }
    }
}
