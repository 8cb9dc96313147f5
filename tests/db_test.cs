using System;
using System.IO;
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
}
