/*
 * Socket client event signatures covering conversation end, control commands, authentication and
 * online/offline switches, plus suppliers of an init vector and passphrase.
 */
using Gardalia.Objects;

namespace Gardalia.SocketClient
{
	public delegate void ConversationCompleteEvent(object commobject);
	public delegate void AuthenticationFailEvent(Message msg);
	public delegate void ControlCommandEvent(Message message);
	public delegate void AuthenticationCompleteEvent(GetAdditionalDataDelegate getAdditionalData);
	/// <summary>
	/// LoginDetails is an out parameter, so every handler must assign it before returning.
	/// </summary>
	public delegate void AuthenticationRequiredEvent(out LoginDetails logindetails);
	public delegate void EnteringOfflineModeEvent();
	public delegate void EnteringOnlineModeEvent();
	
	public delegate byte[] GetInitVectorDelegate();
	public delegate string GetPassPhraseDelegate();
}
