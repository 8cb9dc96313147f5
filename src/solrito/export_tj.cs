/*
 * Fills a template with values from three DataTables and writes the result either as an .xlsx
 * through Excel automation or as a .csv through an in-memory line list. In both paths the column
 * captions of db_all's first row act as placeholders that are filled once. The line or row marked
 * {view} is repeated for each row of db_view, and the one marked {dim} for each row of db_dim. The
 * static fields f_excel_template, f_csv_template and pass must be set before export is called.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

using System.Collections.Generic;

namespace solrito
{
    public class export_tj
    {
        /// <summary>
        /// The csv flag picks the path, and the matching extension is appended to file_name, so
        /// callers pass the name without one.
        /// </summary>
        public static bool export(bool csv, string file_name, DataTable db_all, DataTable db_view, DataTable db_dim)
        {
            if (csv)
                to_csv(file_name, db_all, db_view, db_dim);
            else
                to_excel(file_name, db_all, db_view, db_dim);
            return true;
        }

        /// <summary>
        /// 输出excel
        /// </summary>
        /// <returns></returns>
        private static bool to_excel(string file_name, DataTable db_all, DataTable db_view, DataTable db_dim)
        {
            bool ok = true;

            file_name += ".xlsx";
            Excel.Application app;
            try
            {
                // When Excel is not installed, its COM class is not registered and the constructor
                // throws COMException, which becomes the null check below.
                app = new Excel.Application();
            }
            catch (COMException)
            {
                app = null; // 没有安装excel，类未注册
            }
            if (app == null)
            {
                log.fatal("没有安装excel");
                return false;
            }

            app.Visible = false; // 静默打开

            Excel.Workbook wb;
            Excel.Worksheet sh;
            try
            {
                // The template is only opened here; the result is written later with SaveAs under
                // the new name, and Close(false) discards the workbook, so the template file on
                // disk is left as it was.
                wb = app.Application.Workbooks.Open(f_excel_template);
                sh = wb.ActiveSheet;
            }
            catch (Exception err)
            {
                log.fatal("打开excel错误：" + err.ToString());
                app.Quit();
                return false;
            }

            try
            {
                // db_all must hold at least one row; otherwise Rows[0] throws and the catch below
                // marks the export as failed.
                var row = db_all.Rows[0];
                foreach (DataColumn col in db_all.Columns)
                {
                    // write_v overwrites the whole value of the first matching cell, not just the
                    // placeholder text inside it.
                    me_tool.write_v(sh, col.Caption, row[col].ToString());
                }

                int count = db_view.Rows.Count;
                // Each row claims the first {view} row. Every row except the table's last one
                // copies that row and inserts the copy above it, which pushes the template down.
                // The copy is then filled because Find reaches it first. For three rows, rows 0
                // and 1 fill inserted copies and row 2 fills the template row itself. Each pass
                // relies on the row just filled no longer containing {view}, which holds only when
                // a write_v call overwrites the marker's cell.
                for (int i = 0; i < count; i++)
                {
                    row = db_view.Rows[i];
                    // Rows with RowError "1" are skipped. If the skipped row is the last one, the
                    // template row is left unfilled.
                    if (row.RowError == "1")
                        continue;
                    var f = sh.Cells.Find("{view}", Type.Missing, Type.Missing, Type.Missing, Type.Missing, Excel.XlSearchDirection.xlNext, Type.Missing, Type.Missing, Type.Missing);
                    if (f == null)
                    {
                        log.info("没有查找到{view}");
                        break;
                    }
                    if (i != (count - 1))
                    {
                        string r = string.Format("{0}:{1}", f.Row, f.Row);
                        var m = sh.Range[r, Type.Missing];
                        m.Select();
                        m.Copy();
                        m.Insert(Excel.XlInsertShiftDirection.xlShiftDown);
                    }
                    foreach (DataColumn col in db_view.Columns)
                    {
                        me_tool.write_v(sh, col.Caption, row[col].ToString());
                    }
                }
                // Removes the unfilled template row that remains when db_view is empty or its last
                // row was skipped.
                var view_left = sh.Cells.Find("{view}", Type.Missing, Type.Missing, Type.Missing, Type.Missing, Excel.XlSearchDirection.xlNext, Type.Missing, Type.Missing, Type.Missing);
                if (view_left != null)
                {
                    string r = string.Format("{0}:{1}", view_left.Row, view_left.Row);
                    var m = sh.Range[r, Type.Missing];
                    m.Select();
                    m.Delete();
                }

                count = db_dim.Rows.Count;
                // Repeats the {view} procedure for db_dim with the {dim} marker.
                for (int i = 0; i < count; i++)
                {
                    row = db_dim.Rows[i];
                    if (row.RowError == "1")
                        continue;
                    var f = sh.Cells.Find("{dim}", Type.Missing, Type.Missing, Type.Missing, Type.Missing, Excel.XlSearchDirection.xlNext, Type.Missing, Type.Missing, Type.Missing);
                    if (f == null)
                    {
                        log.info("没有查找到{dim}");
                        break;
                    }
                    if (i != (count - 1))
                    {
                        string r = string.Format("{0}:{1}", f.Row, f.Row);
                        var m = sh.Range[r, Type.Missing];
                        m.Select();
                        m.Copy();
                        m.Insert(Excel.XlInsertShiftDirection.xlShiftDown);
                    }
                    foreach (DataColumn col in db_dim.Columns)
                    {
                        me_tool.write_v(sh, col.Caption, row[col].ToString());
                    }
                }
                var dim_left = sh.Cells.Find("{dim}", Type.Missing, Type.Missing, Type.Missing, Type.Missing, Excel.XlSearchDirection.xlNext, Type.Missing, Type.Missing, Type.Missing);
                if (dim_left != null)
                {
                    string r = string.Format("{0}:{1}", dim_left.Row, dim_left.Row);
                    var m = sh.Range[r, Type.Missing];
                    m.Select();
                    m.Delete();
                }
            }
            catch (Exception err)
            {
                log.fatal("导出统计excel err:" + err.ToString());
                ok = false;
            }
            finally
            {
                // Any existing file with the target name is removed first, so SaveAs does not stop
                // on an overwrite prompt; only when there is a new one to save, and a file that
                // cannot be removed fails the export.
                if (ok)
                {
                    try
                    {
                        File.Delete(file_name);
                    }
                    catch (Exception err)
                    {
                        log.fatal("删除旧文件错误：" + err.ToString());
                        ok = false;
                    }
                }

                // An empty pass leaves the sheet unprotected. Protection is applied before SaveAs
                // so that the saved file carries it.
                if (!string.IsNullOrEmpty(pass))
                {
                    sh.Protect(pass, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
                //保存 把文件名改了，不然强杀进程后下次还能恢复.
                if (ok)
                    wb.SaveAs(file_name, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Excel.XlSaveAsAccessMode.xlNoChange,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                // Quit alone can leave a hidden Excel process running, so close_excel then kills
                // the process that owns the application window. GC.Collect lets the range wrappers
                // that were not released explicitly be finalized.
                wb.Close(false);
                app.Quit();
                me_tool.close_excel(app);
                Marshal.ReleaseComObject(sh);
                Marshal.ReleaseComObject(wb);
                Marshal.ReleaseComObject(app);
                app = null;
                sh = null;
                wb = null;
                GC.Collect();
            }
            return ok;
        }

        /// <summary>
        /// Also used by StringList to log a missing template.
        /// </summary>
        static logcs log = new logcs("EXTJ");

        /// <summary>
        /// Path of the workbook that to_excel opens; it must be set before an Excel export.
        /// </summary>
        public static string f_excel_template;
        /// <summary>
        /// Path of the text template that to_csv loads; it must be set before a CSV export.
        /// </summary>
        public static string f_csv_template;
        // 输出csv
        private static bool to_csv(string file_name, DataTable db_all, DataTable db_view, DataTable db_dim)
        {
            // Unlike the Excel path, nothing here catches exceptions, and rows with RowError "1"
            // are not skipped.
            file_name += ".csv";
            StringList file = new StringList();
            // If the template is missing, the list stays empty, so nothing is replaced and an
            // empty .csv is written.
            file.LoadFromFile(f_csv_template);

            var row = db_all.Rows[0];
            foreach (DataColumn col in db_all.Columns)
            {
                // write_value replaces only the caption text, and only in the first line that
                // contains it.
                file.write_value(col.Caption, row[col].ToString());
            }

            // view
            int index_1 = file.Find("{view}");
            if (index_1 != -1)
            {
                // The marker line is removed and one filled copy per row is inserted at its
                // position. For a marker at index 5 and two rows, the copies land at 5 and 6, in
                // table order. An empty db_view leaves no line at all. The {view} text itself
                // stays in each generated line unless a column caption matches it.
                string temp = file[index_1];
                file.remove(index_1);
                System.Text.StringBuilder view_new = new System.Text.StringBuilder(temp);
                foreach (DataRow v in db_view.Rows)
                {

                    foreach (DataColumn col in db_view.Columns)
                    {
                        // StringBuilder.Replace changes every occurrence of the caption in the
                        // line.
                        view_new.Replace(col.Caption, v[col].ToString());
                    }
                    file.Insert(index_1, view_new.ToString());
                    index_1++;
                    // The builder is reset to the unfilled template before the next row.
                    view_new.Clear();
                    view_new.Append(temp);
                }
            }

            index_1 = file.Find("{dim}");
            if (index_1 != -1)
            {
                string temp = file[index_1];
                file.remove(index_1);
                System.Text.StringBuilder view_new = new System.Text.StringBuilder(temp);
                foreach (DataRow v in db_dim.Rows)
                {

                    foreach (DataColumn col in db_dim.Columns)
                    {
                        view_new.Replace(col.Caption, v[col].ToString());
                    }
                    file.Insert(index_1, view_new.ToString());
                    index_1++;
                    view_new.Clear();
                    view_new.Append(temp);
                }
            }

            file.SaveToFile(file_name);

            return true;
        }

        /// <summary>
        /// List of text lines that holds a loaded text file and can save it. Apart from the
        /// placeholder helpers, it offers case-insensitive key=value access.
        /// </summary>
        private class StringList
        {
            List<string> Lines;

            internal StringList()
            {
                Lines = new List<string>();
            }

            internal bool write_value(string v_name, string v)
            {
                int idx = Find(v_name);
                if (idx == -1)
                {
                    return false;
                }

                string temp = Lines[idx];
                temp = temp.Replace(v_name, v);
                Lines[idx] = temp;
                return true;
            }

            internal String this[int Index]
            {
                get
                {
                    // Only the upper bound is checked here. A negative index reaches List, which
                    // throws its own exception.
                    if (Lines.Count <= Index)
                    {
                        throw new InvalidOperationException("Index值超界啦 !");
                    }

                    return Lines[Index];
                }
                set
                {
                    if (Lines.Count <= Index)
                    {
                        throw new InvalidOperationException("Index值超界啦 !");
                    }

                    Lines[Index] = value;
                }
            }

            internal int Count()
            {
                return Lines.Count;
            }

            /// <summary>
            /// Returns the index of the first line containing sub_str, compared case-sensitively,
            /// or -1.
            /// </summary>
            internal int Find(string sub_str)
            {
                if (this.Lines.Count == 0)
                {
                    return -1;
                }

                for (int _i = 0; _i < Lines.Count; _i++)
                {
                    if (Lines[_i].Contains(sub_str))
                    {
                        return _i;
                    }
                }
                return -1;
            }

            internal void Add(string StrValue)
            {
                Lines.Add(StrValue);
            }

            /// <summary>
            /// Each item is followed by a comma, so {"a","b"} adds the line "a,b,". An empty array
            /// adds nothing.
            /// </summary>
            internal void AddRow(string[] strs)
            {
                if (strs.Length == 0)
                {
                    return;
                }

                string _str = "";
                for (int _i = 0; _i < strs.Length; _i++)
                {
                    _str += strs[_i] + ",";
                }
                Lines.Add(_str);
            }

            internal void Insert(int idx, string v)
            {
                Lines.Insert(idx, v);
            }

            internal void remove(int idx)
            {
                Lines.RemoveAt(idx);
            }

            internal void Clear()
            {
                Lines.Clear();
            }

            /// <summary>
            /// The key matches when a line starts with KeyName plus "=", ignoring case. For key
            /// "Name", the line "name=abc" yields "abc". Returns "" when no line matches.
            /// </summary>
            internal String GetValue(String KeyName)
            {
                if (Lines.Count == 0)
                {
                    return "";
                }
                for (int _i = 0; _i < Lines.Count; _i++)
                {
                    if (Lines[_i].Length < KeyName.Length + 1)
                        continue;
                    var _kStr = Lines[_i].Substring(0, KeyName.Length + 1).ToLower();
                    if (KeyName.ToLower() + "=" == _kStr)
                    {
                        var _str = Lines[_i];
                        _str = _str.Substring(KeyName.Length + 1, _str.Length - KeyName.Length - 1);
                        return _str;
                    }
                }
                return "";
            }

            /// <summary>
            /// Overwrites the first line matching the same case-insensitive "key=" prefix, using
            /// the caller's key casing, or appends a new line.
            /// </summary>
            internal void SetValue(String KeyName, String KeyValue)
            {
                int _fIdx = -1;
                if (Lines.Count != 0)
                {
                    for (int _i = 0; _i < Lines.Count; _i++)
                    {
                        if (Lines[_i].Length < KeyName.Length + 1)
                            continue;
                        var _kStr = Lines[_i].Substring(0, KeyName.Length + 1).ToLower();
                        if (KeyName.ToLower() + "=" == _kStr)
                        {
                            _fIdx = _i;
                            break;
                        }
                    }
                }

                if (_fIdx == -1)
                {
                    Lines.Add(KeyName + "=" + KeyValue);
                }
                else
                {
                    Lines[_fIdx] = KeyName + "=" + KeyValue;
                }
            }

            internal void SaveToFile(String FileName)
            {
                // Uses the same Encoding.Default as LoadFromFile, so a file is read and written in
                // one encoding.
                File.WriteAllLines(FileName, Lines.ToArray(), System.Text.Encoding.Default);
            }

            internal bool LoadFromFile(String FileName)
            {
                if (File.Exists(FileName))
                {
                    // The existing lines are cleared only when the file exists; a missing file
                    // leaves them as they were.
                    Lines.Clear();
                    Lines.AddRange(File.ReadAllLines(FileName, System.Text.Encoding.Default));
                    return true;
                }
                else
                {
                    export_tj.log.fatal("StringList LoadFromFile " + FileName + " 文件不存在 !");
                    return false;
                }
            }
        }

        /// <summary>
        /// Sheet protection password for the Excel path. An empty value means no protection.
        /// </summary>
        public static string pass = "";
    }

    public static class me_tool
    {
        public static bool write_v(this Excel.Worksheet sh, string name, object v)
        {

            // Writes into the first cell Find matches and returns false when no cell matches. The
            // callers ignore that result, so missing placeholders are passed over silently.
            var r = sh.Cells.Find(name, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Excel.XlSearchDirection.xlNext, Type.Missing, Type.Missing, Type.Missing);
            if (r == null)
                return false;
            r.Value2 = v;
            return true;
        }
        public static void close_excel(this Excel.Application ap)
        {
            int id;
            // The window handle of the Excel application gives the owning process id through the
            // out parameter; the function's return value is the thread id and is not used.
            GetWindowThreadProcessId(new IntPtr(ap.Hwnd), out id);

            System.Diagnostics.Process.GetProcessById(id).Kill();
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);
    }
}
