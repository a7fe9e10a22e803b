/*
 * Server connection used by restore: logging in, checking credentials, building a restore tree
 * under an ID, and fetching file versions, file data and the user list.
 */
using System;
using System.Collections.Generic;
using Gardalia.Restore.Objects;
using Gardalia.Restore.Enumerations;

namespace Gardalia.Restore.Interfaces
{
	public interface IGardaliaConnector
	{
		void Authenticate(string username, string password);
		bool CheckCredentials(string Username, string Password, out bool isAdminUser);
		/// <summary>
		/// List is passed by ref, so an implementation may replace the caller's File reference as
		/// well as fill it; progress goes to Callback.
		/// </summary>
		bool BuildRestoreTree(string ID, ref Gardalia.Restore.Objects.File List, ObjectType Type, bool recursive, bool Threaded, Gardalia.Restore.Interfaces.IRestoreProgress Callback);

		void GetAllVersions(string ID, ref Gardalia.Restore.Objects.File File, bool Threaded);
		void GetFileDataByID(Gardalia.Restore.Objects.File File, bool Threaded, IRestoreProgress Callback);
		bool GetUserList(ref List<User> users, bool Threaded);
		void Ping();
		void Reset();

		string ClientIdent { get; set; }
		string ComputerName { get; set; }
		string LiveServer { get; set; }

		bool IsAuthenticated { get; set; }

		bool ShowDeleted { get; set; }
		bool ShowDeletedComputers { get; set; }
	}
}
