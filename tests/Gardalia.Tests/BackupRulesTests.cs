using Gardalia.Factory;
using Gardalia.Objects;
using Xunit;

namespace Gardalia.Tests
{
	/// <summary>
	/// The rules the backup scan rests on: which paths a root backs up, and how an item's change
	/// log is kept until the server has the change.
	/// </summary>
	public class BackupRulesTests
	{
		[Fact]
		public void The_deepest_inclusion_or_exclusion_decides_whether_a_path_is_backed_up()
		{
			var root = new BackupRoot("/home/u/docs");
			Assert.True(root.ExcludePath("/home/u/docs/tmp"));
			Assert.False(root.ExcludePath("/home/u/docs/tmp/cache"));
			root.IncludePath("/home/u/docs/tmp/keep");

			Assert.False(root.IsPathExcluded("/home/u/docs/a.txt", false));
			Assert.True(root.IsPathExcluded("/home/u/docs/tmp/x.txt", false));
			Assert.False(root.IsPathExcluded("/home/u/docs/tmp/keep/y.txt", false));
			Assert.True(root.PathHasInclusions("/home/u/docs/tmp"));
			Assert.True(root.PathHasExclusions("/home/u/docs"));

			// Including an excluded folder again drops the exclusion and what lay below it.
			root.IncludePath("/home/u/docs/tmp");
			Assert.False(root.IsPathExcluded("/home/u/docs/tmp/x.txt", false));
			Assert.Empty(root.Inclusions);
			Assert.Empty(root.Exclusions);
		}

		[Fact]
		public void A_server_regex_exclusion_keeps_its_escape_classes_and_ignores_case()
		{
			// As the server sends it: packed, then read back.
			var rule = new BackupExclusion(new BackupExclusion(BackupExclusionType.Regex, @"/Cache/\D+$", FileType.Unknown).Pack());
			Assert.True(rule.Compare("/home/u/cache/tmp", true, true));
			Assert.True(rule.Compare("/home/u/Cache/tmp", false, true));
			Assert.False(rule.Compare("/home/u/cache/123", true, true));
		}

		[Fact]
		public void A_scanned_subfolder_leaves_the_root_read_lock_covering_the_rest_of_the_root()
		{
			var coordinator = new Gardalia.UserSession.Coordinator();
			using (coordinator.LockPathForReading("/home/u/docs"))
			{
				using (coordinator.LockPathForReading("/home/u/docs/sub"))
					Assert.NotEqual(PathMatch.MatchType.None, coordinator.WhereIsPathInUse("/home/u/docs/other.txt").matchType);
				Assert.NotEqual(PathMatch.MatchType.None, coordinator.WhereIsPathInUse("/home/u/docs/other.txt").matchType);
			}
			Assert.Equal(PathMatch.MatchType.None, coordinator.WhereIsPathInUse("/home/u/docs/other.txt").matchType);
		}

		[Fact]
		public void Uploaded_contents_changes_leave_the_log_and_later_ones_stay()
		{
			var data = new GardaliaFileData("/home/u/docs/a.txt", "0123456789abcdef0123456789abcdef");
			data.LogChange(new Change(ChangeType.Create));
			data.LogChange(new Change(ChangeType.Contents));
			data.LogChange(new Change(ChangeType.Contents));
			Assert.True(data.HasStructureChanged);

			// An upload that started with one contents change removes only that one.
			data.RemoveChanges(ChangeType.Contents, 1);
			Assert.Equal(new[] { ChangeType.Create, ChangeType.Contents }, System.Array.ConvertAll(data.ChangeLog, c => c.Type));

			// Changes marked processed go at the next save, and only when the log was marked dirty.
			data.ChangeLog[0].Processed = true;
			data.RemoveProcessedChanges();
			Assert.Equal(2, data.ChangeLog.Length);
			data.MarkChangeLogDirty();
			data.RemoveProcessedChanges();
			Assert.Equal(ChangeType.Contents, Assert.Single(data.ChangeLog).Type);
			Assert.False(data.HasStructureChanged);
			Assert.False(data.IsSynced);
		}

		[Fact]
		public void A_partial_upload_resumes_reading_its_blocks_where_the_server_stopped()
		{
			var bytes = new byte[30];
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = (byte)i;
			var file = new System.IO.MemoryStream(bytes);
			var blocks = new[] { new FileHashItem { Offset = 0, Size = 4 }, new FileHashItem { Offset = 20, Size = 6 } };
			using (var stream = new PartialFileStream(file, blocks))
			{
				var read = new byte[3];
				stream.Seek(5, System.IO.SeekOrigin.Begin);
				Assert.Equal(3, stream.Read(read, 0, 3));
				Assert.Equal(new byte[] { 21, 22, 23 }, read);
			}
		}
	}
}
