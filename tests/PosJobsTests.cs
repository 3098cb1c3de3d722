/*
 * Tests two POS workers. One turns pick-up requests into POS sales and records the result on the
 * request and its source order. The other offsets order receipts onto POS sales once per job
 * interval and advances the job's LastUpdateDTM.
 */
using System;
using System.Threading;
using Xunit;

namespace DordaNia.Tests
{
    public class PosJobsTests
    {
        // 提货单生成 POS 销售单并记下 OutBillNo；失败的保持 isCreate 0，原因写入 Remark。
        [Fact]
        public void PickUpsBecomePosSalesAndFailuresKeepTheirReason()
        {
            ErpDb.Clear("SD_Inv_PickUp_ToCreatePos", "SD_Inv_PickUpMaster", "SD_Pos_SaleMaster", "BC_Sal_OrderMaster");
            ErpDb.Exec("INSERT INTO BC_Sal_OrderMaster (CompanyID, BillNo) VALUES ('C1', 'SO1')");
            // PK1's source SO1 exists; PK2 points at SO404, which has no order row.
            ErpDb.Exec("INSERT INTO SD_Inv_PickUpMaster (CompanyID, BillNo, SourceBillNo) VALUES ('C1', 'PK1', 'SO1'), ('C1', 'PK2', 'SO404')");
            // PK2's isCreate starts as NULL, yet it is later expected to be 0, so requests with
            // NULL are picked up and then marked failed.
            ErpDb.Exec("INSERT INTO SD_Inv_PickUp_ToCreatePos (CompanyID, BillNo, UserID, isCreate) VALUES ('C1', 'PK1', 'U1', 0), ('C1', 'PK2', 'U1', NULL)");

            ErpDb.RunWorker(new AutoInvOutPosDataCenter(), () =>
                Assert.True(ErpDb.Until(() => ErpDb.Scalar("SELECT Remark FROM SD_Inv_PickUp_ToCreatePos WHERE BillNo = 'PK2'") is string
                    && Convert.ToInt32(ErpDb.Scalar("SELECT isCreate FROM SD_Inv_PickUp_ToCreatePos WHERE BillNo = 'PK1'")) == 1)));

            // The POS bill number is POS plus the pick-up number. It is stored on the request, on
            // the POS sale (with the order as source) and on the order.
            Assert.Equal("POSPK1", ErpDb.Scalar("SELECT OutBillNo FROM SD_Inv_PickUp_ToCreatePos WHERE BillNo = 'PK1'"));
            Assert.Equal("SO1", ErpDb.Scalar("SELECT SourceBillNo FROM SD_Pos_SaleMaster WHERE BillNo = 'POSPK1'"));
            Assert.Equal("POSPK1", ErpDb.Scalar("SELECT OutBillNo FROM BC_Sal_OrderMaster WHERE BillNo = 'SO1'"));
            Assert.Equal(0, Convert.ToInt32(ErpDb.Scalar("SELECT isCreate FROM SD_Inv_PickUp_ToCreatePos WHERE BillNo = 'PK2'")));
            Assert.Contains("网单不存在", (string)ErpDb.Scalar("SELECT Remark FROM SD_Inv_PickUp_ToCreatePos WHERE BillNo = 'PK2'"));
        }

        // 自动冲账把网单收款冲抵到 POS 销售单，过程推进 LastUpdateDTM，所以一个间隔只跑一次。
        [Fact]
        public void PaymentOffsetRunsOnceAnInterval()
        {
            ErpDb.Clear("BC_Bas_JobSetting", "SD_Pos_SaleMaster", "BC_Sal_OrderMaster", "BC_Sal_OrderReceipt");
            // The last run was 61 minutes ago against a 60-minute interval, so the first pass is
            // due at once.
            ErpDb.Exec("INSERT INTO BC_Bas_JobSetting (JobName, IsRun, MINUTE, LastUpdateDTM) VALUES ('RefAmountOrderToPosSaleAutuo', 1, 60, @p0)", DateTime.Now.AddMinutes(-61));
            ErpDb.Exec("INSERT INTO BC_Sal_OrderMaster (CompanyID, BillNo, OutBillNo) VALUES ('C1', 'SO1', 'POS1'), ('C1', 'SO2', 'POS2')");
            ErpDb.Exec("INSERT INTO SD_Pos_SaleMaster (CompanyID, BillNo) VALUES ('C1', 'POS1')");
            // SO1 has two receipts, 60 + 40 = 100, which is the PayAmount expected on POS1; SO2's
            // POS2 does not exist yet.
            ErpDb.Exec("INSERT INTO BC_Sal_OrderReceipt (CompanyID, BillNo, UseAmount) VALUES ('C1', 'SO1', 60), ('C1', 'SO1', 40), ('C1', 'SO2', 5)");

            ErpDb.RunWorker(new RefAmountOrderToPosSaleAutuoDataCenter(), () =>
            {
                // PayAmount turning into a decimal means the first pass wrote POS1.
                Assert.True(ErpDb.Until(() => ErpDb.Scalar("SELECT PayAmount FROM SD_Pos_SaleMaster WHERE BillNo = 'POS1'") is decimal));
                // POS2 appears inside the interval, so it must not receive its 5 during the
                // five-second wait.
                ErpDb.Exec("INSERT INTO SD_Pos_SaleMaster (CompanyID, BillNo) VALUES ('C1', 'POS2')");
                Thread.Sleep(5000);
            });

            Assert.Equal(100m, ErpDb.Scalar("SELECT PayAmount FROM SD_Pos_SaleMaster WHERE BillNo = 'POS1'"));
            // An untouched PayAmount is still NULL.
            Assert.True(ErpDb.Scalar("SELECT PayAmount FROM SD_Pos_SaleMaster WHERE BillNo = 'POS2'") is DBNull);
            // LastUpdateDTM moves from 61 minutes back to within the last minute.
            Assert.True(DateTime.Now.Subtract((DateTime)ErpDb.Scalar("SELECT LastUpdateDTM FROM BC_Bas_JobSetting")).TotalMinutes < 1);
        }
    }
}
