/*
 * Satisfies IIPCResponders without doing any responder work: it holds an account and a ping reply
 * code, and keeps a Running flag that Start sets and Stop clears.
 */
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace MacClient
{
    class NullIPCResponder : IIPCResponders
    {
        public NullIPCResponder()
        {
            // Pong is the default ping reply until a caller assigns another code.
            PingResponse = MessageCode.Pong;
        }

        public Gardalia.Objects.Account Account
        {
            get;
            set;
        }

        public Gardalia.Objects.MessageCode PingResponse
        {
            get;
            set;
        }

        public bool Running
        {
            get;
            private set;
        }

        /// <summary>
        /// AddPing and Setup are empty.
        /// </summary>
        public void AddPing()
        {
        }

        public void Start()
        {
            Running = true;
        }

        public void Stop()
        {
            Running = false;
        }

        public void Setup()
        {
        }
    }
}
