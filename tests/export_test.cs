/*
 * Exports one session's data through dbhelp and checks the files it writes. The part values go out
 * as CSV with true and as xlsx with false. The report fills its template's placeholders with the
 * session counts, one line per view and one per dimension. The tests also check what the exports
 * do when a fill fails or a template file is missing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using solrito;
using Xunit;

public class export_test : db_test
{
	// each row's cells, joined by commas
	static List<string> rows(string xlsx, string sheet)
	{
		// Only used cells are joined, so rows read back here have no trailing comma, unlike the
		// CSV lines.
		using (XLWorkbook wb = new XLWorkbook(xlsx))
			return wb.Worksheet(sheet).RowsUsed().Select(r => string.Join(",", r.CellsUsed().Select(c => c.GetString()))).ToList();
	}

	[Fact]
	public void part_values_go_to_csv_and_to_xlsx_without_the_pass_columns()
	{
		run(1, new[] { 1.5, 2.5 }, new all_count { total = 2, good = 1, ng = 1, gdx = new[] { 1 }, ngx = new[] { 1 } }, no_views);
		string file = Path.Combine(data, "flow");

		dbhelp.export_flow(true, file);
		Assert.Equal(new[] { "Num/编号,长度,宽度,", "1,1.5,1.5,", "2,2.5,1.5," }, File.ReadAllLines(file + ".csv"));

		// The xlsx export is expected to end in a TypeLoadException, and the file it saved is then
		// read back.
		Assert.ThrowsAny<TypeLoadException>(() => dbhelp.export_flow(false, file));
		Assert.Equal(new[] { "Num/编号,长度,宽度", "1,1.5,1.5", "2,2.5,1.5" }, rows(file + ".xlsx", "Sheet1"));
		using (XLWorkbook wb = new XLWorkbook(file + ".xlsx"))
		{
			IXLWorksheet pass = wb.Worksheet("Sheet2");
			// Sheet2 holds the pass flags; part 2's d1 value 2.5 is above the limit of 2, so B3 is
			// 0.
			Assert.Equal(new[] { 1.0, 1.0, 0.0, 1.0 },
				new[] { pass.Cell("B2").GetDouble(), pass.Cell("C2").GetDouble(), pass.Cell("B3").GetDouble(), pass.Cell("C3").GetDouble() });
		}
	}

	[Fact]
	public void the_report_fills_the_placeholders_one_line_per_view_and_dimension()
	{
		view_count v0 = new view_count { total = 3, ng = 2 };
		v0.all_dim_count["d1"] = new dim_count { total = 3, ng = 2, ng_small = 1, ng_big = 1 };
		view_count v1 = new view_count { total = 3, ng = 1 };
		v1.all_dim_count["d2"] = new dim_count { total = 3, ng = 1, ng_big = 1 };
		// no dimension is registered for view 5
		Dictionary<int, view_count> views = new Dictionary<int, view_count> { { 0, v0 }, { 1, v1 }, { 5, new view_count { total = 3 } } };
		run(1, new[] { 1.5, 2.5, 0.5 }, new all_count { total = 3, good = 2, ng = 1, gdx = new[] { 2, 0, 0 }, ngx = new[] { 1, 0, 0 } }, views);
		dbhelp.get_now_session_dim();
		string file = Path.Combine(data, "tj");
		// Two good parts of three show as 66.66%, not 66.67%; the bracketed text is the name
		// passed to export_tj.
		string[] session = { "配置,[配置A]", "3,2,1,0,66.66%", "良品分类,2,0,0", "不良分类,1,0,0" };
		// Views are numbered from 1 though keyed from 0; view 0 has 2 of 3 parts bad, giving
		// 33.33%. Dimension lines also carry the too-small and too-big counts.
		string[] lines = { "1,3,2,0,33.33%", "2,3,1,0,66.66%", "长度,3,2,1,1,33.33%", "宽度,3,1,0,1,66.66%" };

		dbhelp.export_tj(true, file, "配置A");
		string[] csv = File.ReadAllLines(file + ".csv");
		Assert.All(session.Concat(lines), l => Assert.Contains(l, csv));
		Assert.DoesNotContain(csv, l => l.Contains("{"));

		Assert.ThrowsAny<TypeLoadException>(() => dbhelp.export_tj(false, file, "配置A"));
		List<string> xlsx = rows(file + ".xlsx", "Sheet1");
		Assert.All(session, l => Assert.Contains(l, xlsx));
		// The first eight used rows are the session block, and view 5 yields no line at all.
		Assert.Equal(new[] { "视图,总数,不良,不确定,良率", lines[0], lines[1], "尺寸,总数,不良,偏小,偏大,良率", lines[2], lines[3] }, xlsx.Skip(8));
		Assert.DoesNotContain(xlsx, l => l.Contains("{"));
	}

	[Fact]
	public void export_error_paths()
	{
		dbhelp.get_now_session_dim();
		string file = Path.Combine(data, "out");
		// a fill that fails (a pass column of text) leaves the file already there
		File.WriteAllText(file + ".xlsx", "old");
		DataTable t = new DataTable();
		t.Columns.Add("flow");
		t.Columns.Add("d1");
		t.Columns.Add("d1_pass");
		t.Rows.Add("1", "1.5", "OK");
		Assert.ThrowsAny<TypeLoadException>(() => export_flow.export(false, file, t));
		Assert.Equal("old", File.ReadAllText(file + ".xlsx"));

		export_flow.f_excel_template = Path.Combine(data, "missing.xlsx");
		export_tj.f_excel_template = export_flow.f_excel_template;
		export_tj.f_csv_template = Path.Combine(data, "missing.csv");

		// With the templates missing, export_flow returns false, while export_tj still returns
		// true and, as CSV, writes an empty file.
		Assert.False(export_flow.export(false, file, new DataTable()));
		Assert.True(export_tj.export(false, file, new DataTable(), new DataTable(), new DataTable()));
		dbhelp.export_tj(true, file, "");
		Assert.Equal("", File.ReadAllText(file + ".csv"));
	}
}
