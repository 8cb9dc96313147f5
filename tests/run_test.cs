/*
 * Checks what stop, recycle and start write: the run row and the session totals, the parts with
 * their pass flags, and a run longer than one batch. It also checks how a repeated start updates
 * the dimension table and the flow columns.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using solrito;
using Xunit;

public class run_test : db_test
{
	[Fact]
	public void stop_stores_the_run_the_session_and_the_parts()
	{
		run(1, new[] { 1.5, 2.5, 1.2 }, new all_count { total = 3, good = 2, ng = 1, gdx = new[] { 2, 0 }, ngx = new[] { 0, 1 } }, no_views);

		DataRow r = dbhelp.db_run().Rows[0];
		// gdx and ngx are stored as bracketed text lists.
		Assert.Equal(new object[] { 1, 3, 3, 2, 1, "[2,0]", "[0,1]" },
			new[] { r["start_flow"], r["stop_flow"], r["total"], r["good"], r["ng"], r["gdx"], r["ngx"] });
		DataRow s = dbhelp.db_session().Rows[0];
		Assert.Equal(new object[] { 3, 2, 1, "[2,0]", "[0,1]" }, new[] { s["total"], s["good"], s["ng"], s["gdx"], s["ngx"] });
		DataTable f = dbhelp.update_flow();
		Assert.Equal(3, f.Rows.Count);
		DataRow p = f.Select("[flow]=2")[0];
		// Part 2's d1 value 2.5 is above 2, so its pass flag is 0.
		Assert.Equal(new object[] { 2.5, 0, 1.5, 1 }, new[] { p["d1"], p["d1_pass"], p["d2"], p["d2_pass"] });

		// the second run gets the session totals less those stored by the first
		run(4, new[] { 1.5, 3.0 }, new all_count { total = 5, good = 3, ng = 2, gdx = new[] { 3, 0 }, ngx = new[] { 0, 2 } }, no_views);
		r = dbhelp.db_run().Rows[1];
		// The session's 5, 3, 2, [3,0], [0,2] less the first run's 3, 2, 1, [2,0], [0,1] gives 2,
		// 1, 1, [1,0], [0,1].
		Assert.Equal(new object[] { 4, 5, 2, 1, 1, "[1,0]", "[0,1]" },
			new[] { r["start_flow"], r["stop_flow"], r["total"], r["good"], r["ng"], r["gdx"], r["ngx"] });
	}

	[Fact]
	public void parts_beyond_one_batch_all_land()
	{
		double[] values = new double[60];
		for (int i = 0; i < values.Length; i++)
			values[i] = 1 + i / 64.0;
		run(1, values, new all_count { total = 60, good = 60, gdx = new[] { 60 }, ngx = new[] { 0 } }, no_views);

		DataTable f = dbhelp.update_flow();
		Assert.Equal(60, f.Rows.Count);
		// 1 + 59/64 is exact in binary, so exact equality holds for the last part.
		Assert.Equal(1.921875, f.Select("[flow]=60")[0]["d1"]);
		Assert.Equal(1.0, f.Select("[flow]=1")[0]["d1"]);
	}

	[Fact]
	public void recycle_records_its_texts_and_the_session_totals()
	{
		dbhelp.recycle("回收", new all_count { total = 4, good = 3, ng = 1, gdx = new[] { 3 }, ngx = new[] { 1 } }, no_views, 2);
		dbhelp.stop_recycle("回收结束");

		Assert.Equal(new[] { "回收", "回收结束" }, dbhelp.get_recycle());
		DataRow s = dbhelp.db_session().Rows[0];
		Assert.Equal(new object[] { 4, 3, 1, "[3]", "[1]" }, new[] { s["total"], s["good"], s["ng"], s["gdx"], s["ngx"] });
		// The run row stores recycle's last argument, 2, as a negative total.
		Assert.Equal(-2, dbhelp.db_run().Rows[0]["total"]);
	}

	[Fact]
	public void start_updates_a_known_dimension_and_adds_columns_for_a_new_one()
	{
		dbhelp.start(1, dims, DateTime.Now);
		dbhelp.start(5, new[] {
			new dim { id = "d1", name = "新长度", unit = "cm", vstr = "文本", min = 3, max = 4, view = 0, tool_id = 1 },
			new dim { id = "d3", name = "标记", vstr = "OK", is_vstr = true, view = 1, tool_id = 3 },
		}, DateTime.Now);

		DataTable dim = read("flow.db", "select dim_id,vmin,vmax,text,unit,name,type from dim order by id");
		// d1 is updated in place rather than added again, d2 stays though the second start leaves
		// it out, and d3 is added.
		Assert.Equal(3, dim.Rows.Count);
		Assert.Equal(new object[] { "d1", 3.0, 4.0, "文本", "cm", "新长度", 0 }, dim.Rows[0].ItemArray);
		// A text dimension is stored with type 1 and zero limits, and with no unit given it gets
		// an empty unit.
		Assert.Equal(new object[] { "d3", 0.0, 0.0, "OK", "", "标记", 1 }, dim.Rows[2].ItemArray);
		// Each dimension has a value column and a pass column in the flow table, and d2's columns
		// stay.
		Assert.Equal(new[] { "flow", "d1", "d1_pass", "d2", "d2_pass", "d3", "d3_pass" },
			read("flow.db", "select * from flow").Columns.Cast<DataColumn>().Select(c => c.ColumnName));
	}
}
