/*
 * Declares a responder that is set up, started and stopped, reports whether it runs, and carries
 * an account and a ping reply code.
 */
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
    public interface IIPCResponders
    {
        Account Account
        {
            get;
            set;
        }

        MessageCode PingResponse
        {
            get;
            set;
        }

        bool Running
        {
            get;
        }

        void AddPing();

        void Start();

        void Stop();

        void Setup();
    }
}
