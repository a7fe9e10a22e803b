/*
 * GardaliaException that can record a short storage id, exposed read-only through StorageId.
 */
using System.Diagnostics;

namespace Gardalia.Exceptions
{
    public class StorageNotFoundException : GardaliaException
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private short _storageid;
        public StorageNotFoundException() : base() { }
        /// <summary>
        /// The message embeds the id, so id 7 gives text ending "with id 7"; the parameterless
        /// constructor leaves StorageId at 0.
        /// </summary>
        public StorageNotFoundException(short storageid) : base("Cannot find storage serve with id " + storageid) { StorageId = storageid; }

        public short StorageId
        {
            get { return _storageid; }
            private set { _storageid = value; }
        }
    }
}//END NS
