/*
 * Stands in for a real reverse tunnel that is always connected and has nothing to release.
 */
namespace Tunnelizer.Mocks
{
    using Tunnelizer.Core;

    public class MockReverseTunnel : ReverseTunnel
    {
        private static int mockPortNumber = 12345;
        /// <summary>
        /// The static counter gives each instance its own remote port: the first gets 12345, the
        /// next 12346.
        /// </summary>
        private readonly int remotePortNumber = mockPortNumber++;

        public MockReverseTunnel(string localHost, int localPortNumber, string remoteHost)
            : base(localHost, localPortNumber, remoteHost)
        {
        }

        public override int RemotePortNumber
        {
            get { return this.remotePortNumber; }
        }

        public override bool IsConnected
        {
            get { return true; }
        }

        public override void Dispose()
        {
        }
    }
}
