using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using solrito;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// dbhelp on a fresh user folder, opened as the caller opens it.
/// </summary>
public class db_test : IDisposable
{
	protected string data = Path.Combine(Path.GetTempPath(), "solrito_test_" + Guid.NewGuid().ToString("N"));
	protected static string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "template");
	protected static dim[] dims = {
		new dim { id = "d1", name = "长度", unit = "mm", min = 1, max = 2, view = 0, tool_id = 1 },
		new dim { id = "d2", name = "宽度", unit = "mm", min = 1, max = 2, view = 1, tool_id = 2 },
	};
	protected static Dictionary<int, view_count> no_views = new Dictionary<int, view_count>();

	public db_test()
	{
		Directory.CreateDirectory(data);
		dbhelp.init(data, template);
		export_flow.f_excel_template = Path.Combine(template, "flow.xlsx");
		export_tj.f_excel_template = Path.Combine(template, "tj.xlsx");
		export_tj.f_csv_template = Path.Combine(template, "tj.csv");
	}

	public void Dispose()
	{
		dbhelp.close();
		Directory.Delete(data, true);
	}

	// a query on a file of the user folder, beside dbhelp's own connection
	protected DataTable read(string db, string sql)
	{
		DataTable t = new DataTable();
		using (SQLiteConnection con = new SQLiteConnection("Data Source=" + Path.Combine(data, db) + ";"))
			new SQLiteDataAdapter(sql, con).Fill(t);
		return t;
	}

	/// <summary>
	/// One run from part first: d1 takes each value, d2 1.5 (both pass within [1, 2]).
	/// Waits until stop's last batch has landed, if asked; returns the run's start time.
	/// </summary>
	protected static DateTime run(int first, double[] d1, all_count all, Dictionary<int, view_count> views, bool wait = true)
	{
		DateTime t = DateTime.Now;
		dbhelp.start(first, dims, t);
		for (int i = 0; i < d1.Length; i++)
		{
			dbhelp.add_data(first + i, "d1", d1[i], d1[i] >= 1 && d1[i] <= 2);
			dbhelp.add_data(first + i, "d2", 1.5, true);
		}
		dbhelp.stop(first + d1.Length - 1, all, views);
		if (!wait)
			return t;
		dbhelp.get_now_run_dim();
		DateTime deadline = DateTime.Now.AddSeconds(5);
		while (dbhelp.update_flow().Rows.Count < d1.Length && DateTime.Now < deadline)
			Thread.Sleep(20);
		return t;
	}
}
