/*
 * Test helpers that run parameterized SQL against the local ERP database over a new connection per
 * call, clear tables, wrap a test body in a started worker, and poll for a condition until a
 * timeout.
 */
using System;
using System.Threading;
using MySqlConnector;

namespace DordaNia.Tests
{
    /// <summary>
    /// 测试直接读写 stubs/erpdb.sh 启动的 ERP 库；值一律用参数。
    /// </summary>
    static class ErpDb
    {
        const string Conn = "Server=127.0.0.1;Port=3307;Database=erp;User ID=erp;Password=erp;NoBackslashEscapes=true;CharacterSet=utf8mb4";

        public static object Scalar(string sql, params object[] values)
        {
            using (var c = new MySqlConnection(Conn))
            {
                c.Open();
                using (var cmd = new MySqlCommand(sql, c))
                {
                    // Values bind positionally as @p0, @p1 and so on, matching argument order.
                    for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                    return cmd.ExecuteScalar();
                }
            }
        }

        public static void Exec(string sql, params object[] values)
        {
            Scalar(sql, values);
        }

        public static void Clear(params string[] tables)
        {
            // Rows are deleted table by table in the order given.
            foreach (var t in tables) Exec("DELETE FROM " + t);
        }

        /// <summary>
        /// 按程序的方式启动一个作业线程，运行 body，然后停止它。
        /// </summary>
        public static void RunWorker(AbsDataCenter worker, Action body)
        {
            Service1.UpdateDbInfo(false);
            var para = new DataCenterPara { IsRund = true, StartDTM = DateTime.Now, CurrentID = Guid.NewGuid() };
            worker.Start(ref para);
            // Stop runs in finally, so the worker is stopped even if body throws.
            try
            {
                body();
            }
            finally
            {
                para.IsRund = false;
                worker.Stop();
            }
        }

        public static bool Until(Func<bool> done, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < until) Thread.Sleep(200);
            // A final check after the deadline lets a condition met during the last 200 ms sleep
            // still count.
            return done();
        }
    }
}
