/*
 * Runs a background worker that, for each enabled company row from spBC_SalOrderOtherPara, runs
 * spBC_AutoMergeOrder and then spBC_SetSalOrderExpressIDByArea. Rund calls RundSalOrderOther every
 * two minutes, passing the base _LastModify by reference. Callers can pass allwayDo as true
 * instead, which drops the sleeps, the per-company interval check and the DBA check, so every
 * enabled company is processed in one call. Per-company last run times live in a static dictionary
 * shared by every instance and caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BC.SDKLog;
using FacPUB;
using System.Data;

namespace DordaNia
{
    public class SalOrderOtherDataCenter : AbsDataCenter
    {
        private Thread _main = null;
        /// <summary>
        /// Because this dictionary is static, a company stamped by one caller is treated as
        /// recently run by every other caller that uses the interval check.
        /// </summary>
        private static Dictionary<string, DateTime> LastModifys = new Dictionary<string, DateTime>();

        public SalOrderOtherDataCenter()
        {
            Name = "网店零售订单其它业务处理，自动合并。设置默认物流公司。";
            Type = (int)BC.InterfaceLib.BCDataCenterTypeEnum.Sal;
        }


        public override void Start(ref DataCenterPara IsRund)
        {
            _IsRund = IsRund;
            _main = new Thread(new ThreadStart(Rund));
            _main.IsBackground = true;
            _main.Start();
        }

        public override void Stop()
        {
            _main.Abort();
            _main = null;
        }

        public override void Rund()
        {
            Console.WriteLine(Name + "已经启动！");
            while (_IsRund.IsRund)
            {
                // The ref argument ends up holding the time of the last company that came due
                // during this call.
                RundSalOrderOther(ref _LastModify);
                System.Threading.Thread.Sleep(TimeSpan.FromMinutes(2));
            }
        }
        public static void RundSalOrderOther(ref DateTime LastModify, bool allwayDo = false)
        {
            try
            {
                Service1.UpdateDbInfo(false);

                string Parastr = "execute spBC_SalOrderOtherPara ";
                DataTable dtPara = Wordbook.ExecutQuery(Parastr);

                if (dtPara == null || dtPara.Rows.Count == 0)
                {
                    // With allwayDo the method returns at once rather than pausing.
                    if (!allwayDo)
                    {
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(2));
                    }
                    return;
                }
                foreach (DataRow dr in dtPara.Rows)
                {
                    bool IsRun = Convert.ToBoolean(dr["IsRun"]);
                    // A disabled row is skipped; the companies after it are still processed.
                    if (IsRun == false)
                    {
                        if (!allwayDo)
                        {
                            // In scheduled mode each disabled row adds a 10 s pause, so three
                            // disabled rows lengthen a pass by 30 s.
                            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10));
                        }
                        continue;
                    }
                    string companyid = dr["companyid"].ToString();

                    if (!allwayDo)
                    {
                        int Minute = Convert.ToInt32(dr["MINUTE"]);
                        // Each company keeps its own last run time, and one not run yet is due; a
                        // company whose interval has not elapsed is skipped on this pass.
                        DateTime companyModify;
                        LastModifys.TryGetValue(companyid, out companyModify);
                        if (DateTime.Now.Subtract(companyModify).TotalMinutes >= Minute)
                        {
                            // One assignment updates both the shared dictionary and the caller's
                            // ref value. With MINUTE 15 and a last run 10 minutes ago, the company
                            // is skipped.
                            LastModify = LastModifys[companyid] = DateTime.Now;
                        }
                        else
                        {
                            continue;
                        }
                        // The DBA check comes after the stamp, so a company skipped here waits its
                        // full interval again.
                        if (IsDbaActive())
                        {
                            Thread.Sleep(1000);
                            continue;
                        }
                    }

                    try
                    {
                        // An exception for one company is logged, and the following companies are
                        // still processed.
                        UpdateRow(companyid);
                    }
                    catch (Exception ex)
                    {
                        Loger.WriteLog(ex);
                    }
                    finally
                    {

                    }
                }

                if (!allwayDo)
                {
                    // Together with Rund's two-minute sleep, scheduled passes start about two
                    // minutes and five seconds apart, plus the time the work takes.
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
                }
            }
            catch (Exception exec)
            {
                Console.WriteLine(exec.Message);
                Console.WriteLine(exec.StackTrace);
                Loger.WriteLog(exec);
                Loger.WriteQueueLog(exec.Message);

                if (!allwayDo) System.Threading.Thread.Sleep(1000);
            }
        }
        private static void UpdateRow(string companyid)
        {
            // The merge runs before the express setting. Each helper catches its own exceptions,
            // so a failed merge does not stop the express step.
            ExeComMergeOrder(companyid);
            ExeComSetSalOrderExpressIDByArea(companyid);
        }

        private static void ExeComMergeOrder(string companyid)
        {
            try
            {
                /*100203,10020304,自动合并订单*/

                string excSql = " execute spBC_AutoMergeOrder '{0}'  ";
                // The scalar result is discarded. Quotes in the id are doubled and null becomes an
                // empty string.
                Wordbook.ExecuteScalar(string.Format(excSql, (companyid ?? string.Empty).Replace("'", "''")));

            }
            catch (Exception exec)
            {
                Loger.WriteLog(exec);
                Console.WriteLine(exec);
            }
        }

        private static void ExeComSetSalOrderExpressIDByArea(string companyid)
        {
            try
            {
                /*100202,10020202,开始设置默认物流公司*/

                string excSql = "  execute spBC_SetSalOrderExpressIDByArea '{0}' ";
                // Same call shape as the merge, with the result also discarded.
                Wordbook.ExecuteScalar(string.Format(excSql, (companyid ?? string.Empty).Replace("'", "''")));
            }
            catch (Exception exec)
            {
                Loger.WriteLog(exec);
                Console.WriteLine(exec);
            }
        }
    }
}
