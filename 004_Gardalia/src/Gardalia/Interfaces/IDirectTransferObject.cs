namespace Gardalia.Interfaces
{
	//Represents a file transfer.
	public interface IDirectTransferObject : IDataTransferObject
	{
		//Sends this file.
		bool Send();

		//Name of the recipient.
		string PeerName { get; }
	}
}
