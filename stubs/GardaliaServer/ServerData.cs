// Part of the stand-in for the Gardalia backup server: the accounts and the computers registered
// on them, kept in a JSON data file that the server rewrites when a client registers.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GardaliaServer
{
	public class ClientRecord
	{
		public string UniqueId { get; set; }
		public string Label { get; set; }
		public string CompIdent { get; set; }
	}

	public class AccountRecord
	{
		public int Id { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string FirstName { get; set; } = "";
		public string LastName { get; set; } = "";
		public string SubDomain { get; set; } = "";
		public int BrandId { get; set; } = 1;
		public string AutoLogin { get; set; } = "";
		public AccountType Type { get; set; } = AccountType.Standard;
		public AccountStatus Status { get; set; } = AccountStatus.Active;
		public string Domain { get; set; } = "";
		public string SupportEmail { get; set; } = "";
		public bool BackupEnabled { get; set; }
		public bool GardaliaEnabled { get; set; }
		public bool TeamFoldersEnabled { get; set; }
		public bool SharingEnabled { get; set; }
		public string RootId { get; set; } = "";
		public int MaxClients { get; set; } = 1;
		public List<ClientRecord> Clients { get; set; } = new List<ClientRecord>();
	}

	public class ServerData
	{
		private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
		{
			WriteIndented = true,
			Converters = { new JsonStringEnumConverter() },
		};

		public List<AccountRecord> Accounts { get; set; } = new List<AccountRecord>();

		public static ServerData Load(string path)
		{
			return JsonSerializer.Deserialize<ServerData>(File.ReadAllText(path), Options);
		}

		public void Save(string path)
		{
			File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
		}
	}
}
