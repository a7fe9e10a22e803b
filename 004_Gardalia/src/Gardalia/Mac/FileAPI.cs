/*
 * Exposes Windows-style file calls as static methods and sends some of them to one of two back
 * ends. Directory searches go through Facade using an integer search handle, while attribute
 * queries, attribute changes and moves are built as named-argument requests on ResponseHandler. A
 * search runs FindFirstFile, then FindNextFile on the returned handle, then FindClose. Both the
 * first and the next call fill a WIN32_FIND_DATA through FindFilePopulateFindFileData, which reads
 * the current entry from Facade. The remaining calls return at once with false, zero or
 * IntPtr.Zero, and set any out parameters to zero or default values.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Gardalia.Mac
{
    public class FileAPI
    {
        /// <summary>
        /// Facade returns search handles as int, and FindFirstFile compares the result against this
        /// value to detect a failed search.
        /// </summary>
        public const int INVALID_HANDLE_VALUE = -1;
        public const int MAX_PATH = 259;
        public const UInt32 FIND_FIRST_EX_CASE_SENSITIVE = 1;

        public FileAPI()
        {

        }

        public static bool GetDiskFreeSpaceEx(
            string lpDirectoryName,
            out UInt64 lpFreeBytesAvailable,
            out UInt64 lpTotalNumberOfBytes,
            out UInt64 lpTotalNumberOfFreeBytes
            )
        {
            lpFreeBytesAvailable = 0;
            lpTotalNumberOfBytes = 0;
            lpTotalNumberOfFreeBytes = 0;
            return false;
        }

        public static EFileAttributes GetFileAttributes(
            string lpFileName
            )
        {
            // Each ResponseHandler request uses the same order: start it with a request type, add
            // named arguments, execute it for an int result, then mark it completed before
            // returning.
            ResponseHandler.ResponseStart(ResponseType.eFileAPIGetFileAttributes, 0);
            ResponseHandler.ResponseSetArgument("filename", lpFileName);

            int response = ResponseHandler.ResponseExecuteInt();

            ResponseHandler.ResponseExecuteCompleted();

            // The back end's integer is cast straight to EFileAttributes with no check, so
            // whatever bit pattern it sends becomes the flags value.
            return (EFileAttributes)response;
        }

        public static int GetLongPathName(
           [MarshalAs(UnmanagedType.LPTStr)] String path,
           [MarshalAs(UnmanagedType.LPTStr)] StringBuilder longPath,
           int longPathLength
           )
        {
            return 0;
        }

        /// <summary>
        /// All three times come back as zero FILETIME values with a false result, and the handle is
        /// not read.
        /// </summary>
        public static bool GetFileTime(
            IntPtr hFile,
            out System.Runtime.InteropServices.ComTypes.FILETIME lpCreationTime,
            out System.Runtime.InteropServices.ComTypes.FILETIME lpLastAccessTime,
            out System.Runtime.InteropServices.ComTypes.FILETIME lpLastWriteTime
            )
        {
            lpCreationTime.dwHighDateTime = 0;
            lpCreationTime.dwLowDateTime = 0;
            lpLastAccessTime.dwHighDateTime = 0;
            lpLastAccessTime.dwLowDateTime = 0;
            lpLastWriteTime.dwHighDateTime = 0;
            lpLastWriteTime.dwLowDateTime = 0;
            return false;
        }

        /// <summary>
        /// Returns 0 and leaves lpFileSizeHigh exactly as the caller passed it.
        /// </summary>
        public static UInt32 GetFileSize(
            IntPtr hFile,
            ref UInt32 lpFileSizeHigh
            )
        {
            return 0;
        }

        public static IntPtr FindFirstFile(
            string lpFileName,
            string mask,
            out WIN32_FIND_DATA lpFindFileData
            )
        {
            // The directory and the mask reach Facade as separate strings, not as one combined
            // pattern.
            int hFindFile = Facade.FileAPIFindFirstFile( lpFileName, mask );

            if ( hFindFile == INVALID_HANDLE_VALUE )
            {
                // An out parameter must be assigned on every path, so a failed search still yields
                // a default struct, and IntPtr(-1) matches INVALID_HANDLE_VALUE.
                lpFindFileData = new WIN32_FIND_DATA();
                return new IntPtr(-1);
            }
            else
            {
                lpFindFileData = new WIN32_FIND_DATA();
                // The int handle is widened to IntPtr here, and FindNextFile and FindClose pass
                // the same value back to Facade, so it must round-trip unchanged.
                FindFilePopulateFindFileData( (IntPtr)hFindFile, ref lpFindFileData );
                return (IntPtr)hFindFile;
            }
        }

        public static bool FindNextFile(
            IntPtr hFindFile,
            out WIN32_FIND_DATA lpFindFileData
            )
        {
            int result = Facade.FileAPIFindNextFile( hFindFile );

            // The struct is assigned before the check, so when Facade reports no further entry the
            // caller receives all-default fields.
            lpFindFileData = new WIN32_FIND_DATA();
            if (result == 1)
            {
                FindFilePopulateFindFileData( hFindFile, ref lpFindFileData );
            }

            // Only a result of exactly 1 fills the data; any other nonzero result still returns
            // true with the default struct.
            return result == 0 ? false : true;
        }

        /// <summary>
        /// Reads whichever entry the Facade search on this handle currently points at, so it is
        /// only meaningful after a successful first or next call on that handle.
        /// </summary>
        public static void FindFilePopulateFindFileData(
            IntPtr hFindFile,
            ref WIN32_FIND_DATA lpFindFileData
            )
        {
            lpFindFileData.dwReserved0 = 0;
            lpFindFileData.dwReserved1 = 0;
            lpFindFileData.cFileName = Facade.FileAPIFindFileFilename( hFindFile );
            lpFindFileData.cAlternateFileName = Facade.FileAPIFindFileAlternateFilename( hFindFile );
            lpFindFileData.dwFileAttributes = Facade.FileAPIFindFileAttributes( hFindFile );

            // Each 64-bit value is split in two: shifting right by 32 gives the top half, and the
            // truncating cast gives the bottom half. For example, 0x0000000100000002 gives high 1
            // and low 2.
            ulong timestamp = Facade.FileAPIFindFileGetCreationFileTime( hFindFile );
            UInt32 low;
            UInt32 high;
            high = (UInt32)(timestamp >> 32);
            low = (UInt32)timestamp;
            // FILETIME stores its halves as int, so a half of 0xFFFFFFFF becomes -1. The bits are
            // kept, and recombining both halves as unsigned gives back the original value.
            lpFindFileData.ftCreationTime.dwHighDateTime = (int)high;
            lpFindFileData.ftCreationTime.dwLowDateTime = (int)low;

            timestamp = Facade.FileAPIFindFileGetLastAccessFileTime( hFindFile );
            high = (UInt32)(timestamp >> 32);
            low = (UInt32)timestamp;
            lpFindFileData.ftLastAccessTime.dwHighDateTime = (int)high;
            lpFindFileData.ftLastAccessTime.dwLowDateTime = (int)low;

            timestamp = Facade.FileAPIFindFileGetLastModificationFileTime( hFindFile );
            high = (UInt32)(timestamp >> 32);
            low = (UInt32)timestamp;
            lpFindFileData.ftLastWriteTime.dwHighDateTime = (int)high;
            lpFindFileData.ftLastWriteTime.dwLowDateTime = (int)low;

            // The size uses the same split, but these fields are UInt32 and need no int cast. A
            // length of 5,368,709,120 (0x140000000) gives high 1 and low 1,073,741,824.
            ulong fileLength = Facade.FileAPIFindFileGetFileSize( hFindFile );
            high = (UInt32)(fileLength >> 32);
            low = (UInt32)fileLength;
            lpFindFileData.nFileSizeHigh = high;
            lpFindFileData.nFileSizeLow = low;
        }

        public static bool FindClose(
            IntPtr hFindFile
            )
        {
            int result = Facade.FileAPIFindClose( hFindFile );
            // Facade signals a successful close with a nonzero result.
            return result == 0 ? false : true;
        }

        /// <summary>
        /// Returns IntPtr.Zero with default find data, not the IntPtr(-1) that FindFirstFile uses
        /// for failure.
        /// </summary>
        public static IntPtr FindFirstFileEx(
            string lpFileName,
            string mask,
            FINDEX_INFO_LEVELS fInfoLevelId,
            out WIN32_FIND_DATA lpFindFileData,
            FINDEX_SEARCH_OPS fSearchOp,
            IntPtr lpSearchFilter,
            UInt32 dwAdditionalFlags
            )
        {
            lpFindFileData = new WIN32_FIND_DATA();
            return IntPtr.Zero;
        }

        public static bool SetEndOfFile(
            IntPtr hFile
            )
        {
            return false;
        }

        public static bool SetFilePointer(
            IntPtr hFile,
            Int64 lDistanceToMove,
            ref Int64 lpDistanceToMoveHigh,
            EMoveMethod dwMoveMethod
            )
        {
            return false;
        }

        public static bool SetFilePointer(
            IntPtr hFile,
            Int64 lDistanceToMove,
            IntPtr lpDistanceToMoveHigh,
            EMoveMethod dwMoveMethod
            )
        {
            return false;
        }

        public static bool SetFileAttributes(
            string lpFileName,
            [MarshalAs(UnmanagedType.U4)] EFileAttributes dwFileAttributes
            )
        {
            // Unlike the Facade calls, this back end signals success with 0, so the result is
            // turned into true only for 0.
            ResponseHandler.ResponseStart(ResponseType.eFileAPISetFileAttributes, 0);
            ResponseHandler.ResponseSetArgument("filename", lpFileName);
            ResponseHandler.ResponseSetIntArgument("attributes", (int)dwFileAttributes);

            int response = ResponseHandler.ResponseExecuteInt();

            ResponseHandler.ResponseExecuteCompleted();

            return response == 0 ? true : false;
        }

        /// <summary>
        /// This sends the same request as the EFileAttributes overload. The UInt32 is cast to int,
        /// so values above int.MaxValue arrive as negative numbers with the same bits.
        /// </summary>
        public static bool SetFileAttributes(
            string lpFileName,
            [MarshalAs(UnmanagedType.U4)] UInt32 dwFileAttributes
            )
        {
            ResponseHandler.ResponseStart(ResponseType.eFileAPISetFileAttributes, 0);
            ResponseHandler.ResponseSetArgument("filename", lpFileName);
            ResponseHandler.ResponseSetIntArgument("attributes", (int)dwFileAttributes);

            int response = ResponseHandler.ResponseExecuteInt();

            ResponseHandler.ResponseExecuteCompleted();

            return response == 0 ? true : false;
        }

        public static bool SetFileTime(
            IntPtr hFile,
            ref Int64 lpCreationTime,
            ref Int64 lpLastAccessTime,
            ref Int64 lpLastWriteTime
            )
        {
            return false;
        }

        public static bool DeleteFile(
            [MarshalAs(UnmanagedType.LPTStr)] string lpFileName
            )
        {
            return false;
        }

        public static bool MoveFile(
            String src,
            String dst
            )
        {
            // The source path goes under the same "filename" key the attribute requests use, and
            // the target goes under "destination". As with SetFileAttributes, a 0 response means
            // success.
            ResponseHandler.ResponseStart(ResponseType.eFileAPIMoveFile, 0);
            ResponseHandler.ResponseSetArgument("filename", src);
            ResponseHandler.ResponseSetArgument("destination", dst);

            int response = ResponseHandler.ResponseExecuteInt();

            ResponseHandler.ResponseExecuteCompleted();

            return response == 0 ? true : false;
        }

        /// <summary>
        /// Both ReadFile overloads leave the buffer untouched, report zero bytes read and return
        /// false, without looking at the overlapped argument.
        /// </summary>
        public static bool ReadFile(
            IntPtr hFile,
            byte[] lpBuffer,
            UInt32 nNumberOfBytesToRead,
            out UInt32 lpNumberOfBytesRead,
            ref NativeOverlapped lpOverlapped
            )
        {
            lpNumberOfBytesRead = 0;
            return false;
        }

        public static bool ReadFile(
            IntPtr hFile,
            byte[] lpBuffer,
            UInt32 nNumberOfBytesToRead,
            out UInt32 lpNumberOfBytesRead,
            IntPtr lpOverlapped
            )
        {
            lpNumberOfBytesRead = 0;
            return false;
        }

        /// <summary>
        /// Both WriteFile overloads ignore the buffer, report zero bytes written and return false.
        /// </summary>
        public static bool WriteFile(
            IntPtr hFile,
            byte[] lpBuffer,
            UInt32 nNumberOfBytesToWrite,
            out UInt32 lpNumberOfBytesWritten,
            ref NativeOverlapped lpOverlapped
            )
        {
            lpNumberOfBytesWritten = 0;
            return false;
        }

        public static bool WriteFile(
            IntPtr hFile,
            byte[] lpBuffer,
            UInt32 nNumberOfBytesToWrite,
            out UInt32 lpNumberOfBytesWritten,
            IntPtr lpOverlapped
            )
        {
            lpNumberOfBytesWritten = 0;
            return false;
        }
    }
}
