// TEMPORARY placeholders (database layer, written on branch h-db); deleted when it lands.
namespace DalneVia.Helpers {
 public class SqlCePooledConnection { public SqlCePooledTransaction BeginTransaction(System.Data.IsolationLevel l)=>null; }
 public class SqlCePooledTransaction : System.IDisposable { public void Commit(){} public void Rollback(){} public void Dispose(){} }
 public class SqlCePooledCommand : System.IDisposable { public SqlCePooledCommand(string s, SqlCePooledConnection c, SqlCePooledTransaction t){} public void Dispose(){} public System.Data.SQLite.SQLiteParameterCollection Parameters=>null; public System.Data.SQLite.SQLiteDataReader ExecuteReader()=>null; public System.Data.SQLite.SQLiteDataReader ExecuteReader(System.Data.CommandBehavior b)=>null; public int ExecuteNonQuery()=>0; public object ExecuteScalar()=>null; public void SetParamValue(string n, object v){} }
 public static class SqlCePool { public static SqlCePooledConnection GetConnection()=>null; public static void FreePool(bool resetPool=false){} public static void Unlock(){} }
 public static class SQLLiteHelper { public static void Register(){} public static string GetDatabaseFileName()=>null; public static object GetParamNullableValue(object v)=>v; public static object GetFieldNullableValue(object v)=>v; public static T GetFieldNullableValue<T>(object v)=>default(T); public static bool? GetBoolFieldNullableValue(object v)=>null; public static int GetLastInsertedId(SqlCePooledConnection c, SqlCePooledTransaction t)=>0; }
 public static class DatabaseUpdater { public static string DeviceName; public static void CheckDatabaseVersion(){} public static void UpdateDatabase(){} }
}
