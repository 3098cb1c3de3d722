// 替身：厂商的 FacPUB 库（ERP 数据访问层与公用函数），只含本项目调用的成员。
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using MySqlConnector;

namespace FacPUB
{
    /// <summary>
    /// 每次 Wordbook 调用所用的数据库。
    /// </summary>
    public enum SelectDataTypeEnum
    {
        Other = 0,
        /// <summary>开单库</summary>
        CreateDataBase = 1,
        /// <summary>查询库，连接串在 SysParam.OltpConnString</summary>
        Crm = 2
    }

    /// <summary>
    /// 进程级的连接设置。
    /// </summary>
    public static class SysParam
    {
        public static string CallType;
        public static string ConnectionString;
        public static SelectDataTypeEnum SelectDataType;
        public static string OltpConnString;
        public static int MinPoolSize = 1;
        public static int ConnectionTimeout = 30;

        /// <summary>
        /// Crm 在 SelectDataType 为 Crm 且设了 OltpConnString 时用查询库，其余用主库。
        /// </summary>
        internal static string GetConnString(SelectDataTypeEnum db)
        {
            if (db == SelectDataTypeEnum.Crm && SelectDataType == SelectDataTypeEnum.Crm && !string.IsNullOrEmpty(OltpConnString))
                return OltpConnString;
            return ConnectionString;
        }
    }

    /// <summary>
    /// ERP 的静态数据访问层：每次调用开一个连接，把 T-SQL 改写后在 MariaDB 上执行。
    /// </summary>
    public static class Wordbook
    {
        public static DataTable ExecutQuery(string sql) { return ExecutQuery(SelectDataTypeEnum.Other, sql); }
        public static DataTable ExecutQuery(SelectDataTypeEnum db, string sql) { return First(Run(db, sql)); }
        public static DataSet ExecutQueryForDS(string sql) { return ExecutQueryForDS(SelectDataTypeEnum.Other, sql); }
        public static DataSet ExecutQueryForDS(SelectDataTypeEnum db, string sql) { return Run(db, sql); }
        public static string ExecutSql(string sql) { return ExecutSql(SelectDataTypeEnum.Other, sql); }
        public static string ExecutSql(SelectDataTypeEnum db, string sql) { Run(db, sql); return string.Empty; }
        public static object ExecuteScalar(string sql) { return ExecuteScalar<object>(sql); }

        /// <summary>
        /// 第一个结果集第一行第一列；没有行时为 null。
        /// </summary>
        public static T ExecuteScalar<T>(string sql)
        {
            DataTable dt = First(Run(SelectDataTypeEnum.Other, sql));
            return dt.Rows.Count == 0 ? default(T) : (T)dt.Rows[0][0];
        }

        public static object PostImportDataBit(DataTable[] insertDataDs, string declareTableSql, string executeSql, IDbDataParameter[] executePara, string selectSql, IDbDataParameter[] selectPara)
        {
            throw new NotSupportedException("ERP 数据库不支持 PostImportDataBit");
        }

        internal static DataSet Run(SelectDataTypeEnum db, params string[] batches)
        {
            using (var conn = new MySqlConnection(MySqlConnString(SysParam.GetConnString(db))))
            {
                conn.Open();
                var ds = new DataSet();
                ds.EnforceConstraints = false;
                foreach (string sql in batches)
                {
                    string text = TSql.Rewrite(sql, proc => ProcParams(conn, proc));
                    if (text.Length == 0) continue;
                    using (var cmd = new MySqlCommand(text, conn))
                        Load(cmd, ds);
                }
                return ds;
            }
        }

        /// <summary>
        /// 替身内部用：在主库上执行一条 MariaDB 语句，值用参数 @p0、@p1…，返回第一个结果集。
        /// </summary>
        internal static DataTable Query(string sql, params object[] values)
        {
            using (var conn = new MySqlConnection(MySqlConnString(SysParam.ConnectionString)))
            using (var cmd = new MySqlCommand(sql, conn))
            {
                conn.Open();
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                var ds = new DataSet();
                ds.EnforceConstraints = false;
                Load(cmd, ds);
                return First(ds);
            }
        }

        private static void Load(MySqlCommand cmd, DataSet ds)
        {
            using (var reader = cmd.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount == 0) continue;
                    var dt = new DataTable();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string name = reader.GetName(i), unique = name;
                        for (int n = 1; dt.Columns.Contains(unique); n++) unique = name + n;
                        dt.Columns.Add(unique, reader.GetFieldType(i) ?? typeof(object));
                    }
                    var values = new object[reader.FieldCount];
                    while (reader.Read())
                    {
                        reader.GetValues(values);
                        dt.Rows.Add(values);
                    }
                    ds.Tables.Add(dt);
                } while (reader.NextResult());
            }
        }

        private static DataTable First(DataSet ds)
        {
            return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
        }

        private static IList<string> ProcParams(MySqlConnection conn, string proc)
        {
            using (var cmd = new MySqlCommand("SELECT PARAMETER_NAME FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = DATABASE() AND SPECIFIC_NAME = @p AND ORDINAL_POSITION > 0 ORDER BY ORDINAL_POSITION", conn))
            {
                cmd.Parameters.AddWithValue("@p", proc);
                var names = new List<string>();
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read()) names.Add(reader.GetString(0));
                return names;
            }
        }

        /// <summary>
        /// SQL Server 形式的连接串（Data Source=主机,端口;Initial Catalog=库;User ID=…;Password=…）换成 MariaDB 的。
        /// </summary>
        private static string MySqlConnString(string sqlServer)
        {
            var src = new DbConnectionStringBuilder { ConnectionString = sqlServer ?? string.Empty };
            Func<string, string> get = key => src.ContainsKey(key) ? Convert.ToString(src[key]) : null;
            string[] server = (get("Data Source") ?? string.Empty).Split(',');
            var b = new MySqlConnectionStringBuilder
            {
                Server = server[0],
                Database = get("Initial Catalog"),
                UserID = get("User ID"),
                Password = get("Password"),
                AllowUserVariables = true,
                NoBackslashEscapes = true,
                CharacterSet = "utf8mb4"
            };
            if (server.Length > 1) b.Port = uint.Parse(server[1].Trim());
            return b.ConnectionString;
        }
    }

    public static class PUBEspecial
    {
        /// <summary>
        /// 在同一连接上依次执行 listSave，再执行 returnSql，按顺序返回全部结果集。
        /// </summary>
        public static DataSet PostImportData(IList<string> listSave, string returnSql)
        {
            return Wordbook.Run(SelectDataTypeEnum.Other, listSave.Concat(new[] { returnSql }).ToArray());
        }
    }

    public static class PUBPublic
    {
        /// <summary>
        /// DBNull、null 和空串为 false；数字非零为 true；"true"/"1" 为 true。
        /// </summary>
        public static bool ConvertToBool(object value)
        {
            if (value == null || value == DBNull.Value) return false;
            if (value is bool) return (bool)value;
            string s = value.ToString().Trim();
            decimal d;
            if (decimal.TryParse(s, out d)) return d != 0;
            return string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class FacPublic
    {
        /// <summary>
        /// 把值放进 DataTable.Select 的引号内：单引号成对。
        /// </summary>
        public static string ReplaceStr(string value)
        {
            return value == null ? string.Empty : value.Replace("'", "''");
        }
    }
}
