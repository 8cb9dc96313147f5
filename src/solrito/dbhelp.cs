/*
 * Stores inspection records in two SQLite files: a main database (sessions in total, runs in run,
 * events in event, per-view and per-dim counts in count) and a flow database (the dim table plus
 * one flow row per part number, with a value column and a _pass column for each dim). init must
 * run first: it copies template files when missing, opens both connections and adds missing tables
 * and columns. start, stop and recycle bracket production and write counters and events to the
 * main db, while add_data buffers dim values and writes them to the flow db in background batches
 * under a lock on con_flow. reset archives flow.db under the session time and starts a new
 * session. The get_* and export_* methods read the current flow db or an archived one and record
 * the chosen range in static fields that later readers reuse.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Newtonsoft.Json;

using HalconDotNet;

namespace solrito {
public class dbhelp {
  /// <summary>
  /// add_data hands a batch off when the buffer reaches exactly this count, and stop flushes
  /// whatever smaller remainder is left.
  /// </summary>
  private const int COUNT=100;    // 批量insert数量

  /// <summary>
  /// current_session, current_run, flow_start and flow_stop are set by get_now_run_dim,
  /// get_now_session_dim and get_other_dim, then read by update_flow, export_flow and export_tj, so
  /// one of the getters must run before those readers.
  /// </summary>
  private static string current_session;
  private static string current_run;
  private static int flow_start;
  private static int flow_stop;

  /// <summary>
  /// Runs on a pool thread through on_add.BeginInvoke and writes one whole batch in one
  /// transaction. For each item it first makes sure a row for its flow exists, then sets that dim's
  /// value column and its _pass column to 1 or 0. The columns are the ones new_dim adds. Any
  /// exception rolls back the entire batch and logs it, and nothing is retried.
  /// </summary>
  static void for_add(List<db_flow> d) {
    // The same lock is taken in start, so a batch and the dim registration never share the
    // connection's transaction.
    lock(con_flow) {
      SQLiteTransaction trans=con_flow.BeginTransaction();
      try {
        using (SQLiteCommand cmd=new SQLiteCommand(con_flow)) {
          foreach(db_flow x in d) {
            // The command object is reused for every item, so the previous item's @v must be
            // removed before it is added again.
            cmd.Parameters.Clear();
            cmd.CommandText=$"insert OR IGNORE into flow ([flow]) values({x.flow})";
            cmd.ExecuteNonQuery();
            cmd.CommandText="update flow set "+
              qid(x.id)+"=@v,"+
              qid(x.id+"_pass")+$"={(x.pass?1:0)} "+
              $"where [flow]={x.flow}";
            cmd.Parameters.AddWithValue("@v",x.value);
            cmd.ExecuteNonQuery();
          }
        }
        trans.Commit();
      }catch(Exception ex) {
        log.fatal("for_add err:"+ex.ToString());
        trans.Rollback();
      }
    }
  }

  /// <summary>
  /// A delegate type is needed so that for_add can be started asynchronously with BeginInvoke.
  /// </summary>
  private delegate void ON_ADD(List<db_flow> d);

  private static string path_user="";   // 用户数据目录
  private static string path_temp="";   // 模板和临时备用数据目录
  private static string db_main="";     // 主db文件带路径
  private static string db_flow="";     // flow db文件带路径

  private static SQLiteConnection con_main=null;// 主SQLite连接
  private static SQLiteConnection con_flow=null;// flow SQLite连接

  private static logcs log=new logcs("DB");     // 日志
  private static ON_ADD on_add=new ON_ADD(for_add);
  private static List<db_flow> flow_data
    =new List<db_flow>(COUNT);
  private static List<IAsyncResult> adding=new List<IAsyncResult>(); // 未写完的批次，关闭flow前等待
  /// <summary>
  /// Readers use con_flow when this is true and the archived flow file for current_session when it
  /// is false.
  /// </summary>
  public static bool is_now=false;        // 当前浏览的数据是否是当前 current

  /// <summary>
  /// Appends one dim reading to the shared buffer under its lock. On the 100th buffered item the
  /// list is copied, queued for for_add and cleared, so the 101st call starts a new batch.
  /// </summary>
  public static void add_data(int flow,string id,object value,bool pass) {
    db_flow d=new db_flow();
    d.flow=flow;
    d.id=id;
    d.value=value;
    d.pass=pass;
    lock(flow_data) {
      flow_data.Add(d);
      if(flow_data.Count==COUNT) {
        // The copy is needed because flow_data is cleared and refilled while the background batch
        // is still reading its items.
        List<db_flow> l=new List<db_flow>(flow_data);
        // Finished handles are pruned here so that adding only keeps the batches that close_flow
        // still has to wait for.
        adding.RemoveAll(a=>a.IsCompleted);
        adding.Add(on_add.BeginInvoke(l,null,null));
        flow_data.Clear();
      }
    }
  }

  #region "数据库"
  // 初始化，路径配置
  public static void init(string user_path,string path_db_temp) {
    // Closing first makes a second init call wait for pending batches and drop the old connections
    // before the paths change.
    close();
    path_user=user_path;
    path_temp=path_db_temp;
    
    db_main=Path.Combine(path_user,"main.db");
    db_flow=Path.Combine(path_user,"flow.db");

    // Only a freshly copied main.db triggers a new session; copying flow.db alone does not.
    bool is_created=false;
    if(!File.Exists(db_main)) {
      File.Copy(Path.Combine(path_temp,"main.db"),db_main);
      is_created=true;
    }
    if(!File.Exists(db_flow)) {
      File.Copy(Path.Combine(path_temp,"flow.db"),db_flow);
    }
    con_main=new SQLiteConnection("Data Source="+db_main+";");
    con_flow=new SQLiteConnection("Data Source="+db_flow+";");

    try {
      con_main.Open();
      con_flow.Open();
    }catch(Exception e){
      log.fatal("db open err:"+e.ToString());
      // On failure the connections stay assigned but unopened, and neither a session nor the table
      // check is done.
      return;
    }
    if(is_created) // 新创建的数据库，优先插入事件
      new_session();
    check_table();
  }

  // 创建一个新的会话，用于方案切换
  private static void new_session() {
    // The total row and the event row share one timestamp. The new total row has the highest
    // rowid, so last_total and now_session treat it as the current session from then on.
    string now=now_t;
    exec($"insert into total ([stime]) values('{now}')",con_main);
    exec(	$"insert into event ([etime],[event]) values('{now}',"+
        "'new')",con_main);
  }

  // 检查必要的表建立情况
  private static void check_table() {
    // 数字统计信息
    if(query_dataset("select name from sqlite_master "+
                     "where type='table' and [name]='count' "
                    ,con_main).Rows.Count==0) {
      exec(@"CREATE TABLE [count] (
          [stime] DATETIME, 
          [cid] CHAR(30), 
          [total] INT DEFAULT 0, 
          [ng] INT DEFAULT 0, 
          [unsure] INT DEFAULT 0, 
          [ng_small] INT DEFAULT 0, 
          [ng_big] INT DEFAULT 0, 
          [ng_NA] INT DEFAULT 0);",con_main);
      // The unique index on (stime, cid) is what lets for_view_count's insert OR IGNORE keep a
      // single row per session and cid.
      exec(@"CREATE UNIQUE INDEX [idx] ON [count] ([stime], [cid]);",con_main);
    }

    // count表，增加unsure
    if(!query_dataset("select * from total limit 1",con_main)
       .Columns.Contains("unsure")) {
      exec("ALTER TABLE total ADD COLUMN [unsure] INT DEFAULT 0",con_main);
    }
    // 统计表，增加unsure
    if(!query_dataset("select * from run limit 1",con_main)
       .Columns.Contains("unsure")) {
      exec("ALTER TABLE run ADD COLUMN [unsure] INT DEFAULT 0",con_main);
    }
  }
  #endregion

  #region "通用函数和属性"
  /// <summary>
  /// This formatted time is the string stored in stime, rtime and etime, and it is what links
  /// total, run, event and count rows to a session.
  /// </summary>
  private static string now_t {
    get {
      return datetime_str.t_str(DateTime.Now);
    }
  }
  #endregion

  #region "关闭数据库"
  /// <summary>
  /// Closes the main connection first, then the flow connection through close_flow, which waits for
  /// queued batches.
  /// </summary>
  public static void close() {
    if(con_main!=null) {
      con_main.Close();
      con_main.Dispose();
      con_main=null;
    }
    close_flow();
  }

  /// <summary>
  /// Waiting happens under the buffer lock, so add_data cannot queue a new batch against a
  /// connection that is about to close.
  /// </summary>
  private static void close_flow() {
    // 未写完的批次先写完，不写进关闭的或新的flow
    lock(flow_data) {
      foreach(IAsyncResult a in adding) a.AsyncWaitHandle.WaitOne();
      adding.Clear();
    }
    if(con_flow!=null) {
      con_flow.Close();
      con_flow.Dispose();
      con_flow=null;
    }
  }
  #endregion

  #region "写入记录"
  // 获取当前 session 的时间值
  public static string now_session() {
    // Takes the stime of the total row with the highest rowid, which is the row new_session
    // inserted most recently.
    int i=last_total();
    return datetime_str.t_str(query($"select stime from total "+
      $"where rowid={i}",con_main)[0][0]);
  }

  public static string now_run() {
    int i=last_run();
    // A zero from last_run means the run table is empty, and in that case no time string is
    // returned.
    if(i==0) return null;
    return datetime_str.t_str(query($"select rtime from run "+
      $"where rowid={i}",con_main)[0][0]);
  }

  // 开始一次产品
  // flow时起始1
  public static void start(int flow,object[] dims,DateTime dt) {
    log.debug("DB1");
    string session=now_session();
    string t=datetime_str.t_str(dt);
    // 开始记录run数据
    exec($"insert into run ([rtime],[start_flow],[stime]) "+
          $"values('{t}',{flow},'{session}')",con_main);

    log.debug("DB2");
    // 记录事件
    exec($"insert into event ([etime],[event],[flow],[stime]) "+
          $"values('{t}','start',{flow},'{session}')",con_main);

    log.debug("DB3");
    // 登记所有出现的dim_id
    // 收集现有的
    List<object[]> l=query("select DISTINCT [dim_id] from dim",con_flow);
    Dictionary<string,int> d=new Dictionary<string,int>();
    log.debug("DB4");
    foreach(object[] x in l) {
      // Reading stops at the first null dim_id, so any rows after it are not added to the lookup.
      if(x[0] is DBNull) break;
      d.Add((string)x[0],1);
    }
    log.debug("DB5");
    // 插入新出现的dim
    lock(con_flow) { // 与for_add的批次同锁，两边的事务不混在一起
      SQLiteTransaction trans=con_flow.BeginTransaction();
      try {
        // exec catches its own errors, so a failed statement is logged and the loop continues.
        // Commit then keeps the statements that did succeed, and this catch only sees errors
        // raised outside exec.
        foreach(dynamic x in dims) {
          if(d.ContainsKey(x.id))
            call_update_dim(x);
          else
            call_new_dim(x);
        }
        trans.Commit();
      }catch(Exception ex) {
        log.fatal("con_flow start err:"+ex.ToString());
        trans.Rollback();
      }
    }
    log.debug("DB6");
  }

  private static Action<object> call_update_dim=new Action<object>(update_dim);
  private static void update_dim(dynamic dim) {
    string[] s = new string[6];
    s[0]="update dim set ";
    s[1]="[vmin]=@p4, ";
    s[2]="[vmax]=@p5, ";
    s[3]="[unit]=@p0, ";
    s[4]="[text]=@p1, [name]=@p2 ";
    s[5]="where dim_id=@p3";
    exec(s[0]+s[1]+s[2]+s[3]+s[4]+s[5],con_flow,dim.unit,dim.vstr,dim.name,dim.id,dim.min,dim.max);
  }

  private static Action<object> call_new_dim=new Action<object>(new_dim);
  private static void new_dim(dynamic dim) {
    // 插入dim
    if(dim.is_vstr)
      exec("ALTER TABLE flow ADD COLUMN "+
        qid(dim.id)+" CHAR(20)",con_flow);
    else
      exec("ALTER TABLE flow ADD COLUMN "+
        qid(dim.id)+" FLOAT",con_flow);
    exec("ALTER TABLE flow ADD COLUMN "+
      qid(dim.id+"_pass")+" INT",con_flow);

    string s="insert into dim ([dim_id],[vmin],[vmax],[text],[type],[unit],"+
    "[view],[tool_id],[name]) ";
    string s2=string.Format("values (@p0,@p5,@p6,@p1,{0},@p2,",
      dim.is_vstr?"1":"0");
    s2+="@p7,@p3,@p4)";
    exec(s+s2,con_flow,dim.id,dim.vstr,dim.unit,dim.tool_id,dim.name,dim.min,dim.max,dim.view);
  }

  /// <summary>
  /// Quotes a dim id as an SQLite identifier by doubling any inner double quote, so a"b becomes
  /// "a""b".
  /// </summary>
  private static string qid(string id) {
    return "\""+id.Replace("\"","\"\"")+"\"";
  }

  static void exec(string s,SQLiteConnection con,params object[] args) {
    try {
      using(SQLiteCommand cmd=new SQLiteCommand(s,con)) {
        for(int i=0;i<args.Length;++i)
          cmd.Parameters.AddWithValue("@p"+i,args[i]??"");
        cmd.ExecuteNonQuery();
      }
    }catch(Exception err) {
      log.fatal("err db exec: "+err.ToString());
    }
  }

  // 返回查询返回行数据
  static List<object[]> query(string s,SQLiteConnection con,params object[] args) {
    List<object[]> l=new List<object[]>();
    using(SQLiteCommand cmd=new SQLiteCommand(s,con)) {
      for(int i=0;i<args.Length;++i)
        cmd.Parameters.AddWithValue("@p"+i,args[i]??"");
      using(SQLiteDataReader r=cmd.ExecuteReader()) {
        int c=r.FieldCount;
        while (r.Read()) {
          object[] o=new object[c];
          r.GetValues(o);
          l.Add(o);
        }
      }
    }
    return l;
  }
  #endregion

  #region "stop" 驱动数据保存到flow数据库
  // 返回查询返回表数据
  static DataTable query_dataset(string s,SQLiteConnection con) {
    DataTable l=new DataTable();
    using(SQLiteCommand cmd=new SQLiteCommand(s,con)) {
      using(SQLiteDataAdapter a=new SQLiteDataAdapter(cmd)) {
        try{
          a.Fill(l);
        }catch(Exception) {
          return l;
        };
      }
    }
    return l;
  }

  static DataTable query_dataset(string s,SQLiteConnection con,params object[] args) {
    DataTable l=new DataTable();
    using(SQLiteCommand cmd=new SQLiteCommand(s,con)) {
      for(int i=0;i<args.Length;++i)
        cmd.Parameters.AddWithValue("@p"+i,args[i]??"");
      using(SQLiteDataAdapter a=new SQLiteDataAdapter(cmd)) {
        try{
          a.Fill(l);
        }catch(Exception) {
          return l;
        };
      }
    }
    return l;
  }
  // 结束一次产品
  public static void recycle(string ss,dynamic all_count,dynamic view_count,int dec) {
    string now=now_t;
    int i=last_total();
    string session=now_session();

    // 更新参数
    string[] s=new string[7];
    s[0]=$"update total set [total]={all_count.total}, ";
    s[1]=$"[good]={all_count.good}, ";
    s[2]=$"[ng]={all_count.ng}, ";
    s[3]=$"[unsure]={all_count.unsure}, ";
    dynamic gdx=JsonConvert.SerializeObject(all_count.gdx);
    dynamic ngx=JsonConvert.SerializeObject(all_count.ngx);
    s[4]=$"[gdx]='{gdx}', ";
    s[5]=$"[ngx]='{ngx}' ";
    s[6]=$"where rowid={i}";
    exec(s[0]+s[1]+s[2]+s[3]+s[4]+s[5]+s[6],con_main);

    // 设置一个新的recycle
    exec("insert into run ([rtime],[start_flow],[stime],[total],[rtime_stop],[good],[ng],[gdx],[stop_flow],[unsure],[ngx])"+
      $" values('{now}',{0},'{session}',{-dec},'{now}',0,0,'',0,0,'')",con_main);

    // 设置VIEW统计
    for_view_count(view_count);

    // 记录事件
    exec("insert into event ([etime],[event],[stime],[other],[flow]) "+
          $"values('{now}','recycle', '{session}', @p0, {-dec})",con_main,ss);
  }

  /// <summary>
  /// Only logs a recycle event for the session; unlike recycle, it changes no counters and adds no
  /// run row.
  /// </summary>
  public static void stop_recycle(string ss) {
    string now=now_t;
    string session=now_session();

    // 记录事件
    exec("insert into event ([etime],[event],[stime],[other]) "+
          $"values('{now}','recycle', '{session}', @p0)",con_main,ss);
  }

  /// <summary>
  /// Returns the other text of every recycle event in the current session, both from recycle and
  /// stop_recycle, in insertion order; the result is an empty array when there are none.
  /// </summary>
  public static string[] get_recycle() {
    string session=now_session();
    DataTable dt = query_dataset("select [other] from event "+
      "where [stime]=@p0 and [event]='recycle' order by rowid",con_main,session);
    if(dt.Rows.Count==0) {
      return new string[]{};
    }
    List<string> l=new List<string>();
    foreach(DataRow x in dt.Rows) {
      l.Add((string)x["other"]);
    }
    return l.ToArray();
  }

  /// <summary>
  /// Run counters are the difference between the cumulative all_count and the values last stored in
  /// total. For example, a stored total of 120 and an all_count.total of 150 give the run 30. The
  /// old values must be read before total is overwritten with the new cumulative figures.
  /// </summary>
  public static void stop(int flow,dynamic all_count,dynamic view_count) {
    string now=now_t;
    int last_run_id=last_run();
    int i=last_total();
    object[] ols=query($"select [total],[good],[gdx],[ng],[ngx],[unsure] "+
      $"from total where rowid={i}",con_main)[0];
    int tc=all_count.total-(int)ols[0];
    int gc=all_count.good-(int)ols[1];
    int[] gdx_old=JsonConvert.DeserializeObject<int[]>((string)ols[2]);
    // HALCON's TupleSub subtracts element by element, so [5,3] minus [2,1] gives [3,2] for this
    // run.
    int[] gdx=new HTuple(all_count.gdx).TupleSub((HTuple)gdx_old).IArr;
    int nc=all_count.ng-(int)ols[3];
    int[] ngx_old=JsonConvert.DeserializeObject<int[]>((string)ols[4]);
    int[] ngx=new HTuple(all_count.ngx).TupleSub((HTuple)ngx_old).IArr;
    int u=all_count.unsure-(int)ols[5];
    string gc_arr=JsonConvert.SerializeObject(gdx);
    string nc_arr=JsonConvert.SerializeObject(ngx);
    exec($"update run set [total]={tc}, "+
          $"[good]={gc}, "+
          $"[ng]={nc}, "+
          $"[gdx]='{gc_arr}', "+
          $"[rtime_stop]='{now}', "+
          $"[stop_flow]={flow}, "+
          $"[unsure]={u}, "+
          $"[ngx]='{nc_arr}' "+
          $"where rowid={last_run_id}",con_main);
    
    gc_arr=JsonConvert.SerializeObject(all_count.gdx);
    nc_arr=JsonConvert.SerializeObject(all_count.ngx);
    string[] s=new string[10];
    s[0]=$"update total set [total]={all_count.total}, ";
    s[1]=$"[good]={all_count.good}, ";
    s[2]=$"[ng]={all_count.ng}, ";
    s[3]=$"[unsure]={all_count.unsure}, ";
    s[4]="[gdx]='"+gc_arr+"', "+
         "[ngx]='"+nc_arr+"' ";
    s[5]=$"where rowid={i}";
    exec(s[0]+s[1]+s[2]+s[3]+s[4]+s[5],con_main);
    
    // 设置VIEW统计
    for_view_count(view_count);

    // 记录事件
    exec($"insert into event ([etime],[event],[flow]) "+
          $"values('{now}','stop', {flow})",con_main);
    
    // 结尾存盘
    lock(flow_data) {
      if(flow_data.Count>0) {
        List<db_flow> l=new List<db_flow>(flow_data);
        adding.Add(on_add.BeginInvoke(l,null,null));
        flow_data.Clear();
      }
    }
  }
  #endregion

  #region "view统计后插入"
  /// <summary>
  /// For each view key it keeps a count row with cid "VIEW" plus the key, for example VIEW0, and
  /// one row per dim key. Insert OR IGNORE followed by update acts as an upsert on the unique
  /// (stime, cid) index. The values overwrite rather than add, and all writes share one transaction
  /// on con_main.
  /// </summary>
  private static void for_view_count(dynamic view_count) {
    string session=now_session();
    SQLiteTransaction trans=con_main.BeginTransaction();
    try {
      foreach(dynamic x in view_count) {
        dynamic v=x.Value;
        // 更新VIEW整体统计
        dynamic c="VIEW"+x.Key;
        exec("insert OR IGNORE into count ([stime],[cid]) values("+
             "@p0,@p1)",con_main,session,c);
        string[] s=new string[5];
        s[0]=$"update count set ";
        s[1]=$"[total]={v.total},";
        s[2]=$"[ng]={v.ng},";
        s[3]=$"[unsure]={v.unsure} ";
        s[4]="where [stime]=@p0 and [cid]=@p1";
        exec(s[0]+s[1]+s[2]+s[3]+s[4],con_main,session,c);
        // 每个DIM为一行
        foreach(dynamic dim in x.Value.all_dim_count) {
          dynamic dimv=dim.Value;
          exec("insert OR IGNORE into count ([stime],[cid]) values("+
               "@p0,@p1)",con_main,session,dim.Key);
          s=new string[8];
          s[0]=$"update count set ";
          s[1]=$"[total]={dimv.total},";
          s[2]=$"[ng]={dimv.ng},";
          s[3]=$"[unsure]={dimv.unsure},";
          s[4]=$"[ng_small]={dimv.ng_small},";
          s[5]=$"[ng_big]={dimv.ng_big},";
          s[6]=$"[ng_NA]={dimv.NA} ";
          s[7]="where [stime]=@p0 and [cid]=@p1";
          exec(s[0]+s[1]+s[2]+s[3]+s[4]+s[5]+s[6]+s[7],con_main,session,dim.Key);
        }
      }
      
      trans.Commit();
    }catch(Exception ex) {
      log.fatal("for_view_count err:"+ex.ToString());
      trans.Rollback();
    }
  }
  #endregion

  #region "切换方案"
  /// <summary>
  /// Reads the single row of the max aggregate; its rowid identifies the current session row.
  /// </summary>
  private static int last_total() {
    using (SQLiteCommand cmd=new SQLiteCommand("select max(rowid) from total",con_main)) {
      using (SQLiteDataReader r = cmd.ExecuteReader()) {
        while (r.Read()) {
          return r.GetInt32(0);
        }
      }
    }
    return 0;
  }

  private static int last_run() {
    using (SQLiteCommand cmd=new SQLiteCommand("select max(rowid) from run",con_main)) {
      using (SQLiteDataReader r = cmd.ExecuteReader()) {
        while (r.Read()) {
          // max over an empty run table yields NULL, which is reported as 0.
          if(r.IsDBNull(0))
            return 0;
          return r.GetInt32(0);
        }
      }
    }
    return 0;
  }

  // 获取最近的run时间
  public static DateTime get_last_run_rtime() {
    int i=last_run();
    if(i==0) return DateTime.Now;
    object[] ols=query(
      $"select rtime from run where rowid={i}",con_main)[0];
    if(ols[0] is DBNull) return DateTime.Now;
    return (DateTime)ols[0];
  }

  /// <summary>
  /// Matches a run whose rtime string lies within one second either side of dt_start, so 10:00:05
  /// searches 10:00:04 to 10:00:06. It returns the first matching row's columns, or null when
  /// nothing matches.
  /// </summary>
  public static object[] get_run_time_flow(DateTime dt_start) {
    int i=last_run();
    if(i==0) return null;
    DateTime after=dt_start.AddSeconds(1);
    DateTime before=dt_start.AddSeconds(-1);
    List<object[]> l=query(
      $"select * from run where [rtime] between '{datetime_str.t_str(before)}' "+
      $"and '{datetime_str.t_str(after)}' ",con_main);
    if(l.Count==0) return null;
    object[] od=l[0];
    if(od[0] is DBNull) return null;
    return od;
  }

  // 重置db到当前新的环境
  // 如果当前环境会话信息未历史过，则将原文件以会话时间重命名
  // 如果历史过，则直接重用，不会重复登记DIM
  // 不验证锁住db连接，需要之前锁住
  public static bool reset() {
    // Waiting for batches and closing the flow connection first releases flow.db so it can be
    // moved.
    close_flow();

    string session=(string)query("select max([stime]) from total",con_main)[0][0];
    // Each colon in the session time becomes a dot to make a valid file name. get_other_dim,
    // update_flow and the export methods apply the same change to find this archive again.
    session=session.Replace(':','.');
    string ss=Path.Combine(path_user,"flow"+session+".db");
    if(!File.Exists(ss)) 
      try {
        File.Move(db_flow,ss); // 将旧的数据保存为历史备份
      }catch(Exception e) {
        log.fatal("reset, db error:"+e.ToString());
        return false; // 不成功，可能是路径错误，或被其它程序打开
      }
    string s=Path.Combine(path_temp,"flow.db");
    if(!File.Exists(db_flow)) File.Copy(s,db_flow);
    con_flow=new SQLiteConnection("Data Source="+db_flow+";");
    try {
      con_flow.Open();
    }catch(Exception e) {
      log.fatal("reset, db flow open err:"+e.ToString());
      return false;
    }
    // Starting a new session after reopening gives the next archive a different stime and name.
    new_session();
    
    return true;
  }
  #endregion

  #region "对比"

  #region "统计数据"
  /// <summary>
  /// The current_* fields and is_now are set before the range checks, so an empty result still
  /// leaves the state pointing at the latest run. flow_start and flow_stop are left unchanged when
  /// the run has no range.
  /// </summary>
  public static DataTable get_now_run_dim() {
    DataTable od=new DataTable();
    int i=last_run();
    current_run=now_run();
    current_session=now_session();
    is_now=true;
    if(i==0) return od;
    object[] ols=query(
      $"select start_flow,stop_flow from run where rowid={i}",con_main)[0];
    int start=ols[0] is DBNull?0:(int)ols[0];
    int stop=ols[1] is DBNull?0:(int)ols[1];
    if(start==stop) return od;   // 这个区段内没有记录，视为没有
    flow_start=start;
    flow_stop=stop;

    return get_dim_with_rate(con_flow,start,stop);
  }

  /// <summary>
  /// This cap limits both the window rate_flow measures and the number of rows update_flow returns.
  /// </summary>
  static int FLOW_COUNT=2000; // 最多统计2000组数据

  // 计算flow的使用率
  static float rate_flow(SQLiteConnection con,string dim_id,int flow1,int flow2) {
    // Only the most recent parts are counted. For flow1 1 and flow2 3000, flow1 becomes 1001 and
    // the divisor becomes 2000.
    if(flow2-flow1>=FLOW_COUNT)
      flow1=flow2-FLOW_COUNT+1;
    // After clamping, i is 0 only when flow2 is flow1 - 1, and the -1 returned then is what
    // get_dim_with_rate filters out.
    int i=flow2-flow1+1;
    if(i==0) return -1;
    object[] x=query("select * from dim where dim_id =@p0",con,dim_id)[0];
    double vmin=(double)x[2];
    double vmax=(double)x[3];
    string col=qid(dim_id);
    // Counts rows in the window whose value lies inclusively between the dim's limits. For
    // example, 1500 matches over a 2000-flow window return 0.75; flows with no row still count in
    // the divisor.
    object[] ols=query($"select count(*) from flow where {col}>=@p0 "+
                       $"and {col}<=@p1 and {col} is not null "+
                       $"and [flow]>={flow1} and [flow]<={flow2}",con,vmin,vmax)[0];
    return ((float)(long)ols[0])/i;
  }

  /// <summary>
  /// Covers the whole session from flow 1 to the session's stored total, with current_run cleared,
  /// and returns nothing when that total is 0.
  /// </summary>
  public static DataTable get_now_session_dim() {
    DataTable od=new DataTable();
    int i=last_total();
    current_run="";
    current_session=now_session();
    is_now=true;
    if(i==0) return od;
    object[] ols=query(
      $"select [total] from total where rowid={i}",con_main)[0];
    int start=1;
    int stop=(int)ols[0];
    if(stop==0)
      return od;   // 这个区段内没有记录，视为没有
    flow_start=start;
    flow_stop=stop;

    return get_dim_with_rate(con_flow,start,stop);
  }

  // 获取dim，并同时计算率
  private static DataTable get_dim_with_rate(SQLiteConnection con,int flow1,int flow2) {
    DataTable od=new DataTable();
    using (DataTable t=query_dataset("select * from dim",con)) {
      if(t.Rows.Count==0) {
        return od;
      }
      od=t.Copy();
      od.Columns.Add("rate",typeof(float));
      foreach (DataRow r in od.Rows) {
        string id=(string)r["dim_id"];
        float rate=rate_flow(con,id,flow1,flow2);
        r["rate"]=rate;
      }
      od.PrimaryKey=new DataColumn[]{od.Columns["dim_id"]};
      // 过滤掉无统计的
      using (DataView dv=od.DefaultView) {
        dv.RowFilter="rate>-1";
        DataTable dt=dv.ToTable();
        dt.PrimaryKey=new DataColumn[]{dt.Columns["dim_id"]};
        return dt;
      }
    }
  }

  // 返回统计数据
  public static DataTable get_other_dim(string session,string run) {
    DataTable od=new DataTable();
    bool is_empty=string.IsNullOrEmpty(run);
    string sql="select start_flow,stop_flow from run where [rtime]=@p0";
    string arg=run;
    if(is_empty) {
      sql="select [total] from total where [stime]=@p0";
      arg=session;
    }
    object[] ols=query(sql,con_main,arg)[0];

    int start=0;
    int stop=0;
    if(is_empty) {
      start=1;
      stop=(int)ols[0];
    }else {
      start=(int)ols[0];
      stop=(int)ols[1];
    }
    if(start==stop)
      return od;   // 这个区段内没有记录，视为没有
    current_run=run;
    current_session=session;
    flow_start=start;
    flow_stop=stop;
    is_now=session==now_session();
    
    // 看看是不是当前session
    if(is_now)
      return get_dim_with_rate(con_flow,start,stop);

    // 需要重新打开外部库
    using (SQLiteConnection con=new SQLiteConnection(
      con_flow.ConnectionString.Replace(".db",session.Replace(':','.')+".db"))) {
      con.Open();
      return get_dim_with_rate(con,start,stop);
    }
  }
  #endregion

  #region "记录'，用于表格"
  /// <summary>
  /// Both return whole tables for display grids.
  /// </summary>
  public static DataTable db_session() {
    return query_dataset("select * from total",con_main);
  }

  public static DataTable db_run() {
    return query_dataset("select * from run",con_main);
  }
  #endregion

  #region "flow数据"
  /// <summary>
  /// Returns the newest rows of the stored range, up to FLOW_COUNT, in descending flow order. For a
  /// past session it returns an empty table when the archive file does not exist.
  /// </summary>
  public static DataTable update_flow() {
    string sql=$"select * from flow where [flow]>={flow_start} "+
               $"and [flow]<={flow_stop} order by [flow] desc limit "+
               FLOW_COUNT;
    if(is_now)
      return query_dataset(sql,con_flow);
    string a=con_flow.ConnectionString.Replace(".db",current_session.Replace(':','.')+".db");
    if(!File.Exists(con_flow.FileName.Replace(".db",current_session.Replace(':','.')+".db"))) return new DataTable();
    using (SQLiteConnection con=new SQLiteConnection(a)) {
      con.Open();
      return query_dataset(sql,con);
    }
  }

  // 导出统计数据
  public static void export_flow(bool csv,string file_name) {
    string sql=$"select * from flow where [flow]>={flow_start} "+
               $"and [flow]<={flow_stop} order by [flow] asc";
    string sql2="select dim_id, name from dim";
    DataTable dt,dim;
    if(is_now) {
      dt=query_dataset(sql,con_flow);
      dim=query_dataset(sql2,con_flow);
    }else {
      using (SQLiteConnection con=new SQLiteConnection(
          con_flow.ConnectionString.Replace(".db",current_session.Replace(':','.')+".db"))) {
        con.Open();
        dt=query_dataset(sql,con);
        dim=query_dataset(sql2,con);
      }
    }
    dt.Columns["flow"].Caption="Num/编号";
    int c=dt.Columns.Count;
    for(int i=1;i<c-1;i+=2) {
      DataColumn x=dt.Columns[i];
      DataRow[] d=dim.Select($"[dim_id]='{x.ColumnName}'");
      if(d.Length==1) x.Caption=d[0]["name"].ToString();
    }
    solrito.export_flow.export(csv,file_name,dt);
  }
  #endregion

  #region "设置尺寸私有min max for harcode"
  public static void min_max(string id,double min,double max) {
    exec($"update dim set [vmin]=@p1,[vmax]=@p2 "+
       $"where [dim_id]=@p0",con_flow,id,min,max);
  }
  #endregion
  #region "统计结果"
  // 导出统计结果
  public static void export_tj(bool csv,string file_name,string 配置) {
    DataTable session,view,dim,dim_all;
    string sql=
      $"select stime,total,ng,ngx,good,gdx,unsure from total "+
      $"where [stime]=@p0";
    session=query_dataset(sql,con_main,current_session);
    sql=
      $"select cid,total,ng,unsure from count "+
      $"where [stime]=@p0 "+
      $"and [cid] like 'VIEW%' order by [cid]";
    view=query_dataset(sql,con_main,current_session);
    sql=
      $"select cid,total,ng,ng_small,ng_big from count "+
      $"where [stime]=@p0 "+
      $"and [cid] not like 'VIEW%'";
    dim=query_dataset(sql,con_main,current_session);
    sql=
      $"select dim_id, name, view from dim";
    if(is_now)
      dim_all=query_dataset(sql,con_flow);
    else {
      using (SQLiteConnection con=new SQLiteConnection(
          con_flow.ConnectionString.Replace(".db",current_session.Replace(':','.')+".db"))) {
        con.Open();
        dim_all=query_dataset(sql,con);
      }
    }

    session.Columns["stime"].Caption="{stime}";
    session.Columns["total"].Caption="{total}";
    session.Columns["good"].Caption="{good}";
    session.Columns["gdx"].Caption="{gdx}";
    session.Columns["ng"].Caption="{ng}";
    session.Columns["ngx"].Caption="{ngx}";
    session.Columns["unsure"].Caption="{unsure}";

    DataRow r=session.Rows[0];
    DataColumn c1=session.Columns.Add("session",typeof(string));
    c1.Caption="{session}";
    r["session"]="["+datetime_str.t_str_short((DateTime)r["stime"])+"]";
    DataColumn c2=session.Columns.Add("rate",typeof(string));
    c2.Caption="{rate}";
    double rate=(int)r["total"]==0?0:100.0*((int)r["good"])/(int)r["total"];
    // Rates are floored to two decimals, so 2 good of 3 gives 66.666… and becomes 66.66%.
    rate=Math.Floor(rate*100)/100;
    r["rate"]=rate.ToString("F2")+"%";
    int[] gdx=JsonConvert.DeserializeObject<int[]>((string)r["gdx"]);
    for(int i=0;i<gdx.Length;++i) {
      DataColumn c=session.Columns.Add($"gd{i}",typeof(int));
      // Columns are named from 0, but their captions count from 1, so gd0 is captioned {gd1}.
      c.Caption=$"{{gd{i+1}}}";
      r[$"gd{i}"]=gdx[i];
    }
    int[] ngx=JsonConvert.DeserializeObject<int[]>((string)r["ngx"]);
    for(int i=0;i<ngx.Length;++i) {
      DataColumn c=session.Columns.Add($"ng{i}",typeof(int));
      c.Caption=$"{{ng{i+1}}}";
      r[$"ng{i}"]=ngx[i];
    }
    DataColumn c3=session.Columns.Add("rp_tm",typeof(string));
    c3.Caption="{rp_tm}";
    r["rp_tm"]="["+datetime_str.t_str_short(DateTime.Now)+"]";
    DataColumn c4=session.Columns.Add("peizi",typeof(string));
    c4.Caption="{peizi}";
    r["peizi"]="["+配置+"]";

    view.Columns["cid"].Caption="{view}";
    view.Columns["total"].Caption="{view_total}";
    view.Columns["ng"].Caption="{view_ng}";
    view.Columns["unsure"].Caption="{view_unsure}";
    DataColumn c5=view.Columns.Add("rate",typeof(string));
    c5.Caption="{view_rate}";
    List<int> vc1=new List<int>();
    foreach(DataRow x in dim_all.Rows) {
      vc1.Add((int)x["view"]+1);
    }
    foreach(DataRow x in view.Rows) {
      // The view number is taken from after the VIEW prefix and shifted by one, so VIEW0 becomes
      // 1. Views that no dim definition uses get RowError set, stay in the table and are left
      // without a rate.
      int id=int.Parse(((string)x["cid"]).Substring(4))+1;
      if(!vc1.Contains(id)) {
        x.RowError="1";
        continue;
      }
      x["cid"]=id.ToString();
      double ng_rate;
      if((int)x["total"]==0)
        ng_rate=0;
      else
        ng_rate=100.0*((int)x["total"]-(int)x["ng"])/(int)x["total"];
      ng_rate=Math.Floor(ng_rate*100)/100;
      x["rate"]=ng_rate.ToString("F2")+"%";
    }
    dim.Columns["cid"].Caption="{dim}";
    dim.Columns["total"].Caption="{dim_total}";
    dim.Columns["ng"].Caption="{dim_ng}";
    dim.Columns["ng_small"].Caption="{dim_ng_small}";
    dim.Columns["ng_big"].Caption="{dim_ng_big}";
    DataColumn c6=dim.Columns.Add("rate",typeof(string));
    c6.Caption="{dim_rate}";
    foreach(DataRow x in dim.Rows) {
      string id=(string)x["cid"];
      // A dim count row takes its dim's display name when exactly one definition matches;
      // otherwise it is marked with RowError and skipped.
      DataRow[] rs=dim_all.Select($"[dim_id]='{id}'");
      if(rs.Length==1) {
        x["cid"]=rs[0]["name"].ToString();
      }else {
        x.RowError="1";
        continue;
      }
      double ng_rate;
      if((int)x["total"]==0)
        ng_rate=0;
      else
        ng_rate=100.0*((int)x["total"]-(int)x["ng"])/(int)x["total"];
      ng_rate=Math.Floor(ng_rate*100)/100;
      x["rate"]=ng_rate.ToString("F2")+"%";
    }

    solrito.export_tj.export(csv,file_name,session,view,dim);
  }
  #endregion
  #endregion
}
}
