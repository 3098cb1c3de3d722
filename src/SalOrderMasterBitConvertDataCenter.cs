/*
 * Runs a background worker that, when the first settings row enables it and MINUTE has passed
 * since this worker's last run, calls spBC_SalOrderMasterBitConvertSalAotuo. During the local 3
 * o'clock hour it also runs spBC_LogClearSalDownd after each attempt. Start launches Rund on a
 * background thread, and UpdateRow makes the conversion call and logs its own failures.
 */
using System;
using System.Threading;
using BC.SDKLog;
using FacPUB;
using System.Data;

namespace DordaNia
{
    public class SalOrderMasterBitConvertDataCenter : AbsDataCenter
    {
        /// <summary>
        /// The worker thread. It is null until Start and again after Stop.
        /// </summary>
        private Thread _main = null;

        public SalOrderMasterBitConvertDataCenter()
        {
            Name = "批量把下载好的订单转换为网店零售订单";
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
            Console.WriteLine(this.Name + "已经启动！");
            while (_IsRund.IsRund)
            {
                try
                {
                    Service1.UpdateDbInfo(false);

                    string Parastr = "execute spBC_SalOrderConvertPara ";
                    DataTable dtPara = Wordbook.ExecutQuery(Parastr);

                    if (dtPara == null || dtPara.Rows.Count == 0)
                    {
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(2));
                        continue;
                    }

                    // Only the first settings row is read, and further rows have no effect.
                    bool IsRun = Convert.ToBoolean(dtPara.Rows[0]["IsRun"]);
                    if (IsRun == false)
                    {
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10));
                        continue;
                    }

                    int Minute = Convert.ToInt32(dtPara.Rows[0]["MINUTE"]);
                    // The last run time lives only in the base LastModify in memory. With MINUTE 5
                    // and a last run 4 minutes ago, it sleeps 15 s and checks again.
                    if (DateTime.Now.Subtract(LastModify).TotalMinutes >= Minute)
                    {
                        // The stamp is set before the call, so a failing conversion still waits a
                        // full interval before it is retried.
                        LastModify = DateTime.Now;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(15));
                        continue;
                    }

                    if (IsDbaActive())
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    try
                    {
                        UpdateRow();
                    }
                    catch (Exception ex)
                    {

                        Loger.WriteLog(ex);
                    }
                    finally
                    {
                        try
                        {
                            DateTime nowTime = DateTime.Now;
                            // This sits in the finally block, so it runs whether or not the
                            // conversion threw. While the hour is still 3, a later pass can run
                            // the cleanup again, each time followed by a five-minute pause.
                            if (nowTime.Hour == 3)
                            {
                                Wordbook.ExecutSql("EXECUTE spBC_LogClearSalDownd ");
                                System.Threading.Thread.Sleep(TimeSpan.FromMinutes(5));
                            }
                        }
                        catch (Exception ex)
                        {

                            Loger.WriteLog(ex);
                        }
                    }

                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(2));
                }
                catch (Exception exec)
                {
                    Console.WriteLine(exec.Message);
                    Console.WriteLine(exec.StackTrace);
                    Loger.WriteLog(exec);
                    Loger.WriteQueueLog(exec.Message);

                    // Failures outside the inner blocks are logged and retried after one second.
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        private void UpdateRow()
        {
            try
            {
                /*100202,10020204,100203,开始转换订单 */
                 string execSql = " execute spBC_SalOrderMasterBitConvertSalAotuo  ";

                 using (DataSet ds = Wordbook.ExecutQueryForDS(SelectDataTypeEnum.Other, execSql))
                 {
                     // A null or empty result returns early. Otherwise the set is disposed unread.
                     if (ds == null|| ds.Tables.Count==0) { return; }
                 }

            }
            catch (Exception exec)
            {
                Loger.WriteLog(exec);
                Console.WriteLine(exec.Message);
            }
        }
    }
}
