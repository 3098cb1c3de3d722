/*
 * Implements the BcDbHelper contract by forwarding each query, scalar, SQL and bulk import call to
 * the static Wordbook and PUBEspecial helpers. The class keeps no connection or state of its own.
 * Callers obtain it through ErpAllInOneHelper.Instance, which passes an ErpDBRequest so that the
 * base Instance method works with ErpDbHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using FacPUB;
using FrmBCApi.DBInfo;

namespace FrmBC.ErpDB
{
    /// <summary>
    /// 数据库助手,让各个业务服务连接同一个数据库,使数据库处于事务的管理容器下.
    /// </summary>
    public class ErpDbHelper:BcDbHelper
    {
        public override object ExecuteScalar(string sql) 
        {
            return Wordbook.ExecuteScalar<object>(sql);
        }
        public override T ExecuteScalar<T>(string sql)
        {
            return Wordbook.ExecuteScalar<T>(sql);
        }

        public override DataTable ExecutQuery(string sql)
        {
            return Wordbook.ExecutQuery(sql);
        }

        public override DataSet ExecutQueryForDS(string sql)
        {
            return Wordbook.ExecutQueryForDS(sql);
        }

        public override string ExecutSql(string sql)
        {
            return Wordbook.ExecutSql(sql);
        }

        public override DataSet PostImportDataBit(DataTable[] InsertDataDs, String DeclareTableSql, string ExecuteSql, IDbDataParameter[] ExecutePara, string SelectSql, IDbDataParameter[] SelectPara)
        {
            // The Wordbook result is cast to DataSet, so any other returned type makes this throw
            // InvalidCastException.
            return (DataSet)Wordbook.PostImportDataBit(InsertDataDs, DeclareTableSql, ExecuteSql, ExecutePara, SelectSql, SelectPara);
        }

        public override DataSet PostImportData(System.Collections.Generic.IList<string> listSave, string retrunSql)
        {
            return PUBEspecial.PostImportData(listSave, retrunSql);
        }

       

        public override DataSet PostImportDataBit(DataTable[] InsertDataDs, string DeclareTableSql, string ExecuteSql, List<IDbDataParameter> ExecutePara, out int ExecuteRows, string SelectSql, List<IDbDataParameter> SelectPara, int CommandTimeout = 300) 
        {
            // An out parameter must be assigned before returning, and the forwarded call yields
            // only a DataSet, so 0 is reported. The lists are turned into arrays to reuse the
            // array form of Wordbook.PostImportDataBit, and a null list throws here.
            ExecuteRows = 0;
            return (DataSet)Wordbook.PostImportDataBit(InsertDataDs, DeclareTableSql, ExecuteSql, ExecutePara.ToArray(), SelectSql, SelectPara.ToArray());
        }
    }

    /// <summary>
    /// 请求连接.
    /// </summary>
    public class ErpDBRequest :IDbRequest<ErpDbHelper>
    {

    }
    /// <summary>
    /// 数据连接使用ERP
    /// </summary>
    public class ErpAllInOneHelper : BcDBAllInOneHelper
    {
        public static BcDbHelper Instance()
        {
            ErpDBRequest req = new ErpDBRequest();
            return Instance<ErpDbHelper>(req);
        }
    }

}
