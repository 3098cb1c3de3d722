/*
 * Runs a background worker that, when the first settings row enables it and its interval has
 * passed, calls spBC_RefAmountOrderToPosSaleAutuo, which does all the work. Start launches Rund on
 * a background thread. Each pass reads spBC_RefAmountOrderToPosSaleAutuoPara and takes the last
 * run time from the database rather than from memory, and UpdateRow makes the single call and logs
 * any failure.
 */
using System;
using System.Threading;
using BC.SDKLog;
using FacPUB;
using System.Data;

namespace DordaNia
{
    public class RefAmountOrderToPosSaleAutuoDataCenter : AbsDataCenter
    {
        /// <summary>
        /// The worker thread. It is null until Start and again after Stop.
        /// </summary>
        private Thread _main = null;

        public RefAmountOrderToPosSaleAutuoDataCenter()
        {
            Name = "自动冲账";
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
                try
                {
                    Service1.UpdateDbInfo(false);

                    // LastModify is reset on every pass. A blank LastUpdateDTM therefore leaves it
                    // at DateTime.MinValue, and the job is due at once.
                    LastModify = DateTime.MinValue;
                    string Parastr = "execute spBC_RefAmountOrderToPosSaleAutuoPara ";
                    var dtPara = Wordbook.ExecutQuery(Parastr);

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
                    var LastUpdateDTM = dtPara.Rows[0]["LastUpdateDTM"].ToString();
                    if (!string.IsNullOrWhiteSpace(LastUpdateDTM))
                    {
                        DateTime _lastUpdateDTM;
                        // An unparsable LastUpdateDTM leaves _lastUpdateDTM at DateTime.MinValue,
                        // which also makes the job due at once.
                        DateTime.TryParse(LastUpdateDTM, out _lastUpdateDTM);
                        LastModify = _lastUpdateDTM;
                    }
                    // With MINUTE 60 and a stored time 30 minutes ago, the elapsed 30 is under 60,
                    // so it sleeps 15 s and re-reads the settings. The stamp set here is replaced
                    // on the next pass by the stored value.
                    if (DateTime.Now.Subtract(LastModify).TotalMinutes >= Minute)
                    {
                        LastModify = DateTime.Now;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(15));
                        continue;
                    }

                    // During DBA activity it retries after one second. The stamp set above is
                    // discarded next pass, so the job can become due again at once.
                    if (IsDbaActive())
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    UpdateRow();



                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(2));
                }
                catch (Exception exec)
                {
                    Console.WriteLine(exec.Message);
                    Console.WriteLine(exec.StackTrace);
                    Loger.WriteLog(exec);
                    Loger.WriteQueueLog(exec.Message);

                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        private void UpdateRow()
        {
            try
            {
                /*100202,10020204,100203,开始自动冲抵 */
                string execSql = " execute spBC_RefAmountOrderToPosSaleAutuo  ";

                // The procedure's returned set is disposed without being read.
                using (DataSet ds = Wordbook.ExecutQueryForDS(SelectDataTypeEnum.Other, execSql))
                {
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
