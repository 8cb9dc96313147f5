/*
 * Checks the per-dimension pass rates for the current run and for the session, and how changed
 * limits move them. It also checks the run records and looking them up by time. Finally it checks
 * reset, which archives the session's part file and starts a new session that can still read the
 * old one.
 */
using System;
using System.Data;
using System.IO;
using solrito;
using Xunit;

public class stats_test : db_test
{
	static all_count three = new all_count { total = 3, good = 2, ng = 1, gdx = new[] { 2 }, ngx = new[] { 1 } };

	static double rate(DataTable t, string id)
	{
		// Rates are floats, so the asserts compare to 5 decimal places.
		return (float)t.Rows.Find(id)["rate"];
	}

	[Fact]
	public void rates_are_the_share_of_parts_within_the_limits()
	{
		run(1, new[] { 1.5, 2.5, 2.0 }, three, no_views);
		run(4, new[] { 0.5, 1.0 }, new all_count { total = 5, good = 3, ng = 2, gdx = new[] { 3 }, ngx = new[] { 2 } }, no_views);

		DataTable t = dbhelp.get_now_run_dim();
		// Limits are inclusive: run 1 passes 1.5 and 2.0 for d1, and run 2 passes 1.0 but not 0.5.
		// That gives 1/2 for the run and 3/5 = 0.6 for the session.
		Assert.Equal(0.5, rate(t, "d1"), 5);
		Assert.Equal(1.0, rate(t, "d2"), 5);
		t = dbhelp.get_now_session_dim();
		Assert.Equal(0.6, rate(t, "d1"), 5);
		Assert.Equal(1.0, rate(t, "d2"), 5);
	}

	[Fact]
	public void a_run_whose_start_and_stop_part_are_equal_has_no_statistics()
	{
		dbhelp.start(3, dims, DateTime.Now);
		dbhelp.stop(3, three, no_views);

		Assert.Equal(0, dbhelp.get_now_run_dim().Rows.Count);
	}

	[Fact]
	public void min_max_changes_the_limits_and_the_rate_follows()
	{
		run(1, new[] { 1.5, 2.5, 2.0 }, three, no_views);

		dbhelp.min_max("d1", 2.2, 3);
		DataRow d1 = dbhelp.get_now_session_dim().Rows.Find("d1");
		Assert.Equal(new object[] { 2.2, 3.0 }, new[] { d1["vmin"], d1["vmax"] });
		// With d1's limits at [2.2, 3], only 2.5 of 1.5, 2.5 and 2.0 passes, so the rate drops to
		// 1/3.
		Assert.Equal(1 / 3.0, (float)d1["rate"], 5);
	}

	[Fact]
	public void records_list_the_run_and_find_it_by_its_time()
	{
		Assert.Null(dbhelp.now_run());
		DateTime t = run(1, new[] { 1.5, 2.5 }, three, no_views);

		Assert.Equal(t.t_str(), dbhelp.get_last_run_rtime().t_str());
		Assert.Equal(t.t_str(), dbhelp.now_run());
		Assert.Equal(1, dbhelp.get_run_time_flow(t)[1]);
		Assert.Null(dbhelp.get_run_time_flow(t.AddMinutes(1)));
		Assert.Single(dbhelp.db_run().Rows);
	}

	[Fact]
	public void reset_archives_the_session_which_stays_readable()
	{
		run(1, new[] { 1.5, 2.5, 2.0 }, three, no_views);
		string old = dbhelp.now_session();

		Assert.True(dbhelp.reset());
		// The archive's file name holds the session time, with each ':' turned into '.'.
		Assert.True(File.Exists(Path.Combine(data, "flow" + old.Replace(':', '.') + ".db")));
		Assert.Empty(read("flow.db", "select * from flow").Rows);
		Assert.NotEqual(old, dbhelp.now_session());
		Assert.Equal(2, dbhelp.db_session().Rows.Count);
		Assert.Equal(0, dbhelp.get_now_session_dim().Rows.Count);

		DataTable t = dbhelp.get_other_dim(old, "");
		Assert.Equal(2 / 3.0, rate(t, "d1"), 5);
		Assert.Equal(1.0, rate(t, "d2"), 5);
		// After get_other_dim, update_flow returns the archived session's three parts.
		Assert.Equal(3, dbhelp.update_flow().Rows.Count);

		// reset right after stop: stop's last batch still goes into the archive
		string second = dbhelp.now_session();
		run(1, new double[49], new all_count { total = 49, ngx = new[] { 0 }, gdx = new[] { 0 } }, no_views, false);
		Assert.True(dbhelp.reset());
		dbhelp.get_other_dim(second, "");
		Assert.Equal(49, dbhelp.update_flow().Rows.Count);
	}
}
