/*
 * Like SendAdditionalDataDelegate, but also returns a stream ID through an out parameter.
 */
using Gardalia.Communications;
using Gardalia.Objects;

namespace Gardalia.SocketClient
{
	public delegate ThrottledStreamWrapper[] SendAdditionalDataDelegate2(Message msg, ReadMode mode, out string streamid);
}
