using System.Data;
using System.Data.SQLite;
using System.IO;
using solrito;
using Xunit;

public class open_test : db_test
{
	[Fact]
	public void init_copies_the_files_starts_a_session_and_updates_the_schema()
	{
		Assert.True(File.Exists(Path.Combine(data, "main.db")));
		Assert.True(File.Exists(Path.Combine(data, "flow.db")));
		DataTable sessions = dbhelp.db_session();
		Assert.Single(sessions.Rows);
		Assert.NotNull(dbhelp.now_session());
		Assert.True(sessions.Columns.Contains("unsure"));
		Assert.True(dbhelp.db_run().Columns.Contains("unsure"));
		using (SQLiteConnection con = new SQLiteConnection("Data Source=" + Path.Combine(data, "main.db") + ";"))
		{
			con.Open();
			using (SQLiteCommand cmd = new SQLiteCommand("select count(*) from sqlite_master where [name]='count'", con))
				Assert.Equal(1L, cmd.ExecuteScalar());
		}

		dbhelp.init(data, template);
		Assert.Single(dbhelp.db_session().Rows);
	}
}
