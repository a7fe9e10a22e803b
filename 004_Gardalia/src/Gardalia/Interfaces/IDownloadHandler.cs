using System.Linq;
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
	/// <summary>
	/// Handles temporary and partial downloads, identified by a file and a data id.
	/// </summary>
	public interface IDownloadHandler : ILogName
	{
		/// <summary>
		/// Checks whether partial metadata exists for this download.
		/// </summary>
		bool CheckMetadataExists(GardaliaFileData fileData, long dataid);

		/// <summary>
		/// Starts the download again.
		/// </summary>
		void RetryDownload(GardaliaFileData fileData, long dataid);

		/// <summary>
		/// Removes temporary files for one id, or for all downloads.
		/// </summary>
		void ClearTemporaryFiles(string id);

		void ClearAllTemporaryFiles();

		/// <summary>
		/// Gives the temporary path the file is downloaded to.
		/// </summary>
		string GetTempDownloadPath(GardaliaFileData fileData, long dataid);

		/// <summary>
		/// Maps a temporary path to its metadata file path.
		/// </summary>
		string GetMetaPathFromTmpPath(string tmpPath);

		/// <summary>
		/// Reads the saved resume state: checksum, position, hash and whether it is encrypted.
		/// </summary>
		void GetPartialDetails(GardaliaFileData fileData, long dataid, out ulong partialChecksum, out long position, out byte[] partialHash, out bool Encrypted);

		/// <summary>
		/// Saves the same resume state that GetPartialDetails reads.
		/// </summary>
		void SetPartialDetails(GardaliaFileData fileData, long dataid, ulong partialCheckum, long position, byte[] partialhash, bool Encrypted);

		/// <summary>
		/// Moves a file from the download temporary location to the full cache location.
		/// </summary>
		/// <param name="fileData">File we've downloaded.</param>
		void MoveFileToLive(GardaliaFileData fileData, long dataid);

		/// <summary>
		/// The nullable flag can state whether the file is encrypted or leave it unspecified.
		/// </summary>
		void MoveFileToLive(GardaliaFileData fileData, long dataid, bool? isEncrypted);

		/// <summary>
		/// Removes everything to do with a particular file.
		/// </summary>
		/// <param name="fileData">File to clear.</param>
		void ClearFile(GardaliaFileData fileData, long dataid);

		/// <summary>
		/// Removes temporary files left over from encryption or decryption.
		/// </summary>
		void ClearTemporaryDecryptionFiles();

		void ClearTemporaryEncryptionFiles();

		/// <summary>
		/// Removes these crypto files for one id only.
		/// </summary>
		void ClearTemporaryCryptoFilesForFile(string id);
	}
}
