namespace Gardalia.Interfaces
{
    // Summary:
    //     interface to support transmission to and from IPC over the socket layer.
    public interface ITransmittable
    {
        /// <summary>
        /// Serialises to bytes for IPC; Unpack must read the same layout.
        /// </summary>
        byte[] Pack();

        /// <summary>
        /// Rebuilds the object from bytes made by Pack.
        /// </summary>
        void Unpack(byte[] data);
    }
}
