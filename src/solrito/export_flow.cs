/*
 * Exports a DataTable either as a CSV file or as an .xlsx workbook filled from a template through
 * Excel COM automation. Columns whose caption contains "pass" are left out of the CSV, while the
 * Excel path writes them as integers to Sheet2 and the other columns to Sheet1. The static
 * template path and password are read on each Excel export, so they must be set beforehand. The
 * Excel path logs its failures and returns false rather than throwing.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using DataTable = System.Data.DataTable;

namespace solrito
{
	public class export_flow
	{
		private static logcs log = new logcs("EXFL");
		public static string f_excel_template;//excel的模板

		public static bool export(bool csv, String file_name, DataTable db_flow)
		{
			if (csv)
			{
				return to_csv(file_name, db_flow);
			}
			else
			{
				return to_excel(file_name, db_flow);
			}
		}

		/// <summary>
		/// 导出excel
		/// </summary>
		/// <param name="file_name"></param>
		/// <param name="db_flow"></param>
		private static bool to_excel(String file_name, DataTable db_flow)
		{
			file_name += ".xlsx";

			Application excelApp;
			// Creating the Application throws COMException when Excel is not registered, which
			// ends in a logged false.
			try
			{
				excelApp = new Application();
			}
			catch (COMException)
			{
				excelApp = null; // 没有安装excel，类未注册
			}

			if (excelApp == null)
			{
				log.fatal("没有安装excel");
				return false;
			}

			excelApp.Visible = false;

			Workbook workbook;
			Worksheet sheet, sheetpass;
			try
			{
				// The template must contain sheets named Sheet1 and Sheet2; if opening fails,
				// Excel is quit before returning.
				workbook = excelApp.Application.Workbooks.Open(f_excel_template);
				sheet = (Worksheet)workbook.Worksheets["Sheet1"];
				sheetpass = (Worksheet)workbook.Worksheets["Sheet2"];
			}
			catch (Exception e)
			{
				log.fatal("打开excel错误：" + e.ToString());
				excelApp.Quit();
				return false;
			}

			bool ret = true;
			try
			{
				// Assumes one leading column followed by pairs of normal and pass columns: 7
				// columns give 4 normal and 3 pass. More non-pass columns than this overflow cols,
				// and the catch turns that into a failed export.
				int cols_normal = 1 + (db_flow.Columns.Count - 1) / 2;
				int cols_pass = cols_normal - 1;
				List<DataColumn> cols1 = new List<DataColumn>();
				List<DataColumn> cols2 = new List<DataColumn>();
				string[,] cols = new string[1, cols_normal];

				int col = 0;
				foreach (DataColumn dc in db_flow.Columns)
				{
					if (dc.Caption.Contains("pass"))
					{
						cols2.Add(dc);
						continue;
					}
					cols1.Add(dc);
					cols[0, col] = dc.Caption;
					col++;
				}

				// Headers and data are each written as one array per range; row 1 holds the
				// headers and data starts at row 2.
				sheet.Range[sheet.Cells[1, 1], sheet.Cells[1, cols_normal]].Value2 = cols;

				int rows = db_flow.Rows.Count;
				object[,] datas = new object[rows, cols_normal];
				int[,] datasp = new int[rows, cols_pass];
				int row = 0;
				foreach (DataRow dr in db_flow.Rows)
				{
					for (col = 0; col < cols_normal; col++)
					{
						DataColumn dc = cols1[col];
						// DBNull leaves the cell null in datas and 0 in datasp.
						if (dr[dc] is System.DBNull)
						{
							continue;
						}
						datas[row, col] = dr[dc];
					}
					for (col = 0; col < cols_pass; col++)
					{
						DataColumn dc = cols2[col];
						if (dr[dc] is System.DBNull)
						{
							continue;
						}
						// Pass values must be boxed ints; any other type throws and fails the
						// export.
						datasp[row, col] = (int)dr[dc];
					}
					row++;
				}
				sheet.Range[sheet.Cells[2, 1], sheet.Cells[1 + rows, cols_normal]].Value2 = datas;
				// Pass data starts at column 2 of Sheet2 and spans cols_pass columns, on the same
				// rows as Sheet1.
				sheetpass.Range[sheetpass.Cells[2, 2], sheetpass.Cells[1 + rows, cols_normal]].Value2 = datasp;
			}
			catch (Exception e)
			{
				ret = false;
				log.fatal("导出flow错误：" + e.ToString());
			}
			finally
			{
				excelApp.ActiveWindow.SplitColumn = 0;
				excelApp.ActiveWindow.SplitRow = 1;
				excelApp.ActiveWindow.FreezePanes = true;

				// Removes an existing file so SaveAs does not stop on an overwrite prompt, only when
				// there is a new one to save; a file that cannot be removed fails the export.
				if (ret && File.Exists(file_name))
				{
					try
					{
						File.Delete(file_name);
					}
					catch (Exception e)
					{
						ret = false;
						log.fatal("删除旧文件错误：" + e.ToString());
					}
				}
				if (!String.IsNullOrEmpty(pass))
				{
					sheet.Protect(pass);
				}
				// The workbook is saved only on success and is then closed without saving, so the
				// template file itself is never written.
				if (ret)
				{
					workbook.SaveAs(file_name, AccessMode: XlSaveAsAccessMode.xlNoChange);
				}
				workbook.Close(false, Type.Missing, Type.Missing);
				excelApp.Quit();
				me_tool.close_excel(excelApp);
				// Releases the COM references and forces a collection so that no managed wrappers
				// keep Excel alive.
				Marshal.ReleaseComObject(sheet);
				Marshal.ReleaseComObject(workbook);
				Marshal.ReleaseComObject(excelApp);
				excelApp = null;
				sheet = null;
				workbook = null;
				GC.Collect();
			}

			return ret;
		}

		//密码
		public static String pass = "";

		/// <summary>
		/// 导出csv
		/// </summary>
		/// <param name="file_name"></param>
		/// <param name="db_flow"></param>
		private static bool to_csv(String file_name, DataTable db_flow)
		{
			file_name += ".csv";

			System.Text.StringBuilder sbf = new System.Text.StringBuilder(3145728);
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			List<DataColumn> cols = new List<DataColumn>();
			//列名称
			foreach (DataColumn dc in db_flow.Columns)
			{
				if (dc.Caption.Contains("pass"))
				{
					continue;
				}
				sb.Append(dc.Caption);
				sb.Append(",");
				cols.Add(dc);
			}
			int ncols=cols.Count;
			sbf.AppendLine(sb.ToString());

			//行数据
			foreach (DataRow dr in db_flow.Rows)
			{
				sb.Clear();
				for (int col = 0; col < ncols; col++)
				{
					// Every field, including the last, is followed by a comma; values are written
					// unquoted, and DBNull becomes an empty field.
					if (!(dr[cols[col]] is System.DBNull))
						sb.Append(dr[cols[col]].ToString());
					sb.Append(",");
				}
				sbf.AppendLine(sb.ToString());

			}

			// Overwrites any existing file using the system default encoding; an exception from
			// the write reaches the caller instead of returning false.
			System.IO.File.WriteAllText(file_name, sbf.ToString(), System.Text.Encoding.Default);

			return true;
		}
	}
}
