/*
 * Runs one inspection session from start to finish in a fresh temporary folder. dbhelp is opened
 * on that folder with the template folder, a run of two dimensions and four parts is recorded, and
 * each pass flag is judged against the dimension's limits. stop then stores the counts. The
 * program waits for the parts to reach the flow table, prints each dimension's pass rate for the
 * session, exports the parts and the report as CSV, and closes dbhelp.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using solrito;

// The caller's own objects, as the inspection program hands them in (dynamic binds only public members).
public class dim
{
	public string id, name, unit, vstr = "";
	public double min, max;
	public bool is_vstr;
	public int tool_id, view;
}

public class dim_count
{
	public int total, ng, unsure, ng_small, ng_big, NA;
}

public class view_count
{
	public int total, ng, unsure;
	public Dictionary<string, dim_count> all_dim_count = new Dictionary<string, dim_count>();
}

public class all_count
{
	public int total, good, ng, unsure;
	public int[] gdx, ngx;
}

public static class example
{
	public static void Main()
	{
		string data = Path.Combine(Path.GetTempPath(), "solrito_example");
		if (Directory.Exists(data))
			Directory.Delete(data, true);
		Directory.CreateDirectory(data);
		string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "template");
		dbhelp.init(data, template);
		export_flow.f_excel_template = Path.Combine(template, "flow.xlsx");
		export_tj.f_excel_template = Path.Combine(template, "tj.xlsx");
		export_tj.f_csv_template = Path.Combine(template, "tj.csv");

		dim[] dims = {
			new dim { id = "d1", name = "长度", unit = "mm", min = 9.9, max = 10.1, tool_id = 1 },
			new dim { id = "d2", name = "宽度", unit = "mm", min = 4.9, max = 5.1, tool_id = 2 },
		};
		// One row per part and one column per dimension. Part 3's 10.3 is above d1's 10.1 and part
		// 4's 5.2 is above d2's 5.1, so two parts pass and two fail, as the counts below record.
		double[,] values = { { 10.0, 5.0 }, { 10.05, 4.95 }, { 10.3, 5.0 }, { 9.95, 5.2 } };
		all_count all = new all_count { total = 4, good = 2, ng = 2, gdx = new[] { 2, 0, 0 }, ngx = new[] { 1, 1, 0 } };
		view_count view = new view_count { total = 4, ng = 2 };
		view.all_dim_count["d1"] = new dim_count { total = 4, ng = 1, ng_big = 1 };
		view.all_dim_count["d2"] = new dim_count { total = 4, ng = 1, ng_big = 1 };

		dbhelp.start(1, dims, DateTime.Now);
		for (int flow = 1; flow <= 4; flow++)
			for (int d = 0; d < 2; d++)
			{
				double v = values[flow - 1, d];
				// Both limits count as passing, so a value of exactly 10.1 would pass.
				dbhelp.add_data(flow, dims[d].id, v, v >= dims[d].min && v <= dims[d].max);
			}
		dbhelp.stop(4, all, new Dictionary<int, view_count> { { 0, view } });

		// stop() hands the last batch to a background call: wait until it has landed
		dbhelp.get_now_session_dim();
		DateTime deadline = DateTime.Now.AddSeconds(10);
		while (dbhelp.update_flow().Rows.Count < 4 && DateTime.Now < deadline)
			System.Threading.Thread.Sleep(50);

		// The rate is a float share of parts within limits; each dimension passes three of four
		// parts here, so both print 75.00%.
		foreach (DataRow r in dbhelp.get_now_session_dim().Rows)
			Console.WriteLine(r["name"] + ": " + ((float)r["rate"] * 100).ToString("F2") + "%");

		dbhelp.export_flow(true, Path.Combine(data, "flow"));
		dbhelp.export_tj(true, Path.Combine(data, "tj"), "example");
		Console.WriteLine(Path.Combine(data, "flow.csv"));
		Console.WriteLine(Path.Combine(data, "tj.csv"));
		dbhelp.close();
	}
}
