/*
 * Runs two order workers against the ERP database. One turns downloaded shop orders into sale
 * orders on its job interval. The other rebuilds labels on recently checked return orders, going
 * through the main database.
 */
using System;
using System.Threading;
using Xunit;

namespace DordaNia.Tests
{
    public class OrderJobsTests
    {
        // 下载的订单批量转换为网单，按 MINUTE 间隔运行。
        [Fact]
        public void DownloadedOrdersAreConvertedOnTheInterval()
        {
            ErpDb.Clear("BC_Bas_JobSetting", "BC_Sal_OrderDownd", "BC_Sal_OrderMaster");
            // The job row has no CompanyID. IsRun 1 with MINUTE 60 means the first pass runs now
            // and the next is an hour away.
            ErpDb.Exec("INSERT INTO BC_Bas_JobSetting (JobName, IsRun, MINUTE) VALUES ('SalOrderConvert', 1, 60)");
            ErpDb.Exec("INSERT INTO BC_Sal_OrderDownd (CompanyID, ShopID, ShopBillNo, PayAmount) VALUES ('C1', 'S1', 'T1001', 88)");

            ErpDb.RunWorker(new SalOrderMasterBitConvertDataCenter(), () =>
            {
                Assert.True(ErpDb.Until(() => Convert.ToInt32(ErpDb.Scalar("SELECT COUNT(*) FROM BC_Sal_OrderMaster")) == 1));
                // T1002 arrives inside the 60-minute interval, so it must not be converted during
                // the five-second wait, and the count stays at 1.
                ErpDb.Exec("INSERT INTO BC_Sal_OrderDownd (CompanyID, ShopID, ShopBillNo) VALUES ('C1', 'S1', 'T1002')");
                Thread.Sleep(5000);
            });

            // The join relies on the conversion writing the new BillNo back onto the downloaded
            // row, and on PayAmount 88 being carried over.
            Assert.Equal(88m, ErpDb.Scalar("SELECT o.PayAmount FROM BC_Sal_OrderMaster o JOIN BC_Sal_OrderDownd d ON d.BillNo = o.BillNo WHERE d.ShopBillNo = 'T1001'"));
            Assert.Equal(1, Convert.ToInt32(ErpDb.Scalar("SELECT COUNT(*) FROM BC_Sal_OrderMaster")));
        }

        // 生效的退换货订单去掉规则 2 的标签并重建标签名；查询库连不上的公司退回主库。
        [Fact]
        public void ReturnOrderLabelsAreRefreshedThroughTheMainDatabase()
        {
            ErpDb.Clear("Sys_Too_AccountMaster", "BC_Sal_OrderMaster", "BC_Sal_OrderLabel");
            ErpDb.Exec("INSERT INTO Sys_Too_AccountMaster (CompanyID, cxkSrvName, CxkDBName, cxkUserName, CxkUserPwd) VALUES ('C1', 'cxk', 'erp', 'erp', 'x')");
            // R1 was checked one day back and R2 twenty days back, both for C1; R3 belongs to C2,
            // which has no account row.
            ErpDb.Exec("INSERT INTO BC_Sal_OrderMaster (CompanyID, BillNo, BillStatus, SaleType, StockID, CheckDate) VALUES ('C1', 'R1', 4, 1, 'W1', @p0), ('C1', 'R2', 4, 1, 'W1', @p1), ('C2', 'R3', 4, 1, 'W1', @p0)",
                DateTime.Now.AddDays(-1), DateTime.Now.AddDays(-20));
            // R1 has a rule-2 label and a rule-1 label, so removing rule 2 leaves 预售 as its
            // rebuilt label name.
            ErpDb.Exec("INSERT INTO BC_Sal_OrderLabel (CompanyID, BillNo, RuleType, LabelName) VALUES ('C1', 'R1', 2, '可用'), ('C1', 'R1', 1, '预售'), ('C1', 'R2', 2, '可用'), ('C2', 'R3', 2, '可用')");

            ErpDb.RunWorker(new ReFreshOrderLabelDataCenter(), () =>
                Assert.True(ErpDb.Until(() => "预售".Equals(ErpDb.Scalar("SELECT LabelName FROM BC_Sal_OrderMaster WHERE BillNo = 'R1'")))));

            Assert.Equal(0, Convert.ToInt32(ErpDb.Scalar("SELECT COUNT(*) FROM BC_Sal_OrderLabel WHERE BillNo = 'R1' AND RuleType = 2")));
            // R2 and R3 each keep their only label.
            Assert.Equal(1, Convert.ToInt32(ErpDb.Scalar("SELECT COUNT(*) FROM BC_Sal_OrderLabel WHERE BillNo = 'R2'")));
            Assert.Equal(1, Convert.ToInt32(ErpDb.Scalar("SELECT COUNT(*) FROM BC_Sal_OrderLabel WHERE BillNo = 'R3'")));
        }
    }
}
