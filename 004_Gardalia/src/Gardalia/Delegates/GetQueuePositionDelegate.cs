namespace Gardalia.Delegates
{
	//Called to get current queue position
	public delegate void GetTransferQueuePositionDelegate( out long currentposition, out long totalsize );
}
