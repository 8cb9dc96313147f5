/*
 * Checks that init copies main.db and flow.db into the user folder, opens one session, and adds
 * the unsure columns and the count table. It also checks that calling init again adds no second
 * session.
 */
using System.Data;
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
		Assert.Single(read("main.db", "select * from sqlite_master where [name]='count' and [type]='table'").Rows);

		dbhelp.init(data, template);
		Assert.Single(dbhelp.db_session().Rows);
	}
}
