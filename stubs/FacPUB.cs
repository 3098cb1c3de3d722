// 替身：厂商的 FacPUB 库（ERP 数据访问层与公用函数），只含本项目调用的成员。
using System;
using System.Collections.Generic;
using System.Data;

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

    public static class Wordbook
    {
        public static DataTable ExecutQuery(string sql) { return ExecutQuery(SelectDataTypeEnum.Other, sql); }
        public static DataTable ExecutQuery(SelectDataTypeEnum db, string sql) { throw new NotSupportedException("ERP 数据库不可用"); }
        public static DataSet ExecutQueryForDS(string sql) { return ExecutQueryForDS(SelectDataTypeEnum.Other, sql); }
        public static DataSet ExecutQueryForDS(SelectDataTypeEnum db, string sql) { throw new NotSupportedException("ERP 数据库不可用"); }
        public static string ExecutSql(string sql) { return ExecutSql(SelectDataTypeEnum.Other, sql); }
        public static string ExecutSql(SelectDataTypeEnum db, string sql) { throw new NotSupportedException("ERP 数据库不可用"); }
        public static object ExecuteScalar(string sql) { return ExecuteScalar<object>(sql); }
        public static T ExecuteScalar<T>(string sql) { throw new NotSupportedException("ERP 数据库不可用"); }
        public static object PostImportDataBit(DataTable[] insertDataDs, string declareTableSql, string executeSql, IDbDataParameter[] executePara, string selectSql, IDbDataParameter[] selectPara)
        {
            throw new NotSupportedException("ERP 数据库不可用");
        }
    }

    public static class PUBEspecial
    {
        /// <summary>
        /// 在同一连接上依次执行 listSave，再执行 returnSql，返回其结果集。
        /// </summary>
        public static DataSet PostImportData(IList<string> listSave, string returnSql)
        {
            throw new NotSupportedException("ERP 数据库不可用");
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
