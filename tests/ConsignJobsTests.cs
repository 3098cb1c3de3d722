/*
 * Tests that two consignment workers move sale orders to or from POS once per company run. Setup
 * seeds a job row for company C1, which is running with a 60-minute interval, and one for C3,
 * which is stopped. The helpers insert orders and read back log text and stock. RunOnce keeps the
 * worker running long enough for further passes after the first. Each test then checks logs,
 * OutBillNo and stock for a successful bill, a failing bill, a bill of the stopped company and a
 * bill that arrives late.
 */
using System;
using System.Threading;
using Xunit;

namespace DordaNia.Tests
{
    public class ConsignJobsTests
    {
        static void Setup(string job)
        {
            // Clearing these tables first means every test starts with only the rows it inserts;
            // both job rows take the same JobName through @p0.
            ErpDb.Clear("BC_Bas_JobSetting", "BC_Sal_OrderMaster", "BC_Sal_OrderSize", "BC_Sal_Returninfo", "SD_Inv_Stock", "SD_Pos_SaleMaster", "BC_Log_Order");
            ErpDb.Exec("INSERT INTO BC_Bas_JobSetting (JobName, CompanyID, IsRun, MINUTE, UserID) VALUES (@p0, 'C1', 1, 60, 'U1'), (@p0, 'C3', 0, 0, 'U3')", job);
        }

        static void Order(string company, string billNo, int saleType, string outBillNo = null)
        {
            // Every order is a consignment on warehouse W1 with BillStatus 1. SaleType 0 is used
            // for sales and 1 for returns. The return test gives an OutBillNo only to source
            // orders that count as already shipped.
            ErpDb.Exec("INSERT INTO BC_Sal_OrderMaster (CompanyID, BillNo, IsConsign, SaleType, BillStatus, StockID, OutBillNo) VALUES (@p0, @p1, 1, @p2, 1, 'W1', @p3)",
                company, billNo, saleType, outBillNo);
        }

        static string Logs(string billNo)
        {
            // Messages come back joined by '|' in insertion order. With no log rows GROUP_CONCAT
            // yields NULL, which Convert.ToString turns into an empty string, so "" means the bill
            // was never touched.
            return Convert.ToString(ErpDb.Scalar("SELECT GROUP_CONCAT(Msg ORDER BY ID SEPARATOR '|') FROM BC_Log_Order WHERE BillNo = @p0", billNo));
        }

        static int Stock(string material)
        {
            // Only C1's stock is read, so C3's own M1 row never affects the checks.
            return Convert.ToInt32(ErpDb.Scalar("SELECT Qty FROM SD_Inv_Stock WHERE CompanyID = 'C1' AND MaterialID = @p0", material));
        }

        /// <summary>
        /// 等 C1 的两张单都有日志，再放一张新单，等过一轮，C1 的 60 分钟间隔内它不被处理。
        /// </summary>
        static void RunOnce(AbsDataCenter worker, string first, string second, Action addLater)
        {
            ErpDb.RunWorker(worker, () =>
            {
                // Waiting for logs on both C1 bills shows that the first pass finished before the
                // late order exists.
                Assert.True(ErpDb.Until(() => Logs(first) != "" && Logs(second) != ""));
                addLater();
                // Seven seconds leaves room for more passes, and any pass that handled the late
                // order would break the empty-log assertions.
                Thread.Sleep(7000);
            });
        }

        // 代销订单出库到 POS；库存不足的失败并记原因；IsRun 关闭的公司不处理；公司等 MINUTE 间隔再跑。
        [Fact]
        public void ConsignmentOrdersAreShippedToPos()
        {
            Setup("SalForAutoPos");
            Order("C1", "A1", 0);
            Order("C1", "A2", 0);
            Order("C3", "A3", 0);
            // A4's size row is inserted now, so once the late master row appears the order is
            // complete.
            ErpDb.Exec("INSERT INTO BC_Sal_OrderSize (CompanyID, BillNo, MaterialID, SizeID, Qty) VALUES ('C1', 'A1', 'M1', 'S1', 2), ('C1', 'A2', 'M2', 'S1', 5), ('C3', 'A3', 'M1', 'S1', 1), ('C1', 'A4', 'M1', 'S1', 1)");
            ErpDb.Exec("INSERT INTO SD_Inv_Stock (CompanyID, StockID, MaterialID, SizeID, Qty) VALUES ('C1', 'W1', 'M1', 'S1', 3), ('C1', 'W1', 'M2', 'S1', 1), ('C3', 'W1', 'M1', 'S1', 3)");

            RunOnce(new AotuSalPosDataCenter(), "A1", "A2", () => Order("C1", "A4", 0));

            // A1 asks for 2 of M1 against stock 3, so it ships and leaves 1. A2 asks for 5 of M2
            // against stock 1, so it fails and M2 stays at 1.
            Assert.Equal("代销订单自动出库,单号:A1,状态为:已完成|代销订单自动出库成功！", Logs("A1"));
            Assert.Equal("代销订单自动出库失败！库存不足，不能出库！", Logs("A2"));
            // The POS bill number is POS followed by the order number.
            Assert.Equal("POSA1", ErpDb.Scalar("SELECT OutBillNo FROM BC_Sal_OrderMaster WHERE BillNo = 'A1'"));
            Assert.Equal(1, Stock("M1"));
            Assert.Equal(1, Stock("M2"));
            // A2 failed, A3 belongs to the stopped company and A4 arrived inside C1's interval, so
            // none of them gets an OutBillNo.
            Assert.Equal(0, Convert.ToInt32(ErpDb.Scalar("SELECT COUNT(*) FROM BC_Sal_OrderMaster WHERE BillNo IN ('A2', 'A3', 'A4') AND OutBillNo IS NOT NULL")));
            Assert.Equal("", Logs("A3") + Logs("A4"));
        }

        // 代销退货入库到 POS；原订单未出库的失败并记原因；IsRun 关闭的公司不处理；公司等 MINUTE 间隔再跑。
        [Fact]
        public void ConsignmentReturnsAreReceivedIntoPos()
        {
            Setup("AutoRetOrderToPosSale");
            // S1 counts as shipped because it has an OutBillNo, and S2 does not; R1 returns S1 and
            // R2 returns S2.
            Order("C1", "S1", 0, "POSS1");
            Order("C1", "S2", 0);
            Order("C3", "S3", 0, "POSS3");
            Order("C1", "R1", 1);
            Order("C1", "R2", 1);
            Order("C3", "R3", 1);
            // R4 also returns S1, but its master row only appears later, through RunOnce.
            ErpDb.Exec("INSERT INTO BC_Sal_Returninfo (CompanyID, BillNo, SourceBillNo) VALUES ('C1', 'R1', 'S1'), ('C1', 'R2', 'S2'), ('C3', 'R3', 'S3'), ('C1', 'R4', 'S1')");
            ErpDb.Exec("INSERT INTO BC_Sal_OrderSize (CompanyID, BillNo, MaterialID, SizeID, Qty) VALUES ('C1', 'R1', 'M1', 'S1', 2), ('C1', 'R2', 'M1', 'S1', 1)");

            RunOnce(new AotuRetSalPosDataCenter(), "R1", "R2", () => Order("C1", "R4", 1));

            Assert.Equal("代销订单自动入库成功！", Logs("R1"));
            Assert.Equal("代销订单自动入库失败！原订单未出库，不能入库！", Logs("R2"));
            Assert.Equal("POSR1", ErpDb.Scalar("SELECT OutBillNo FROM BC_Sal_OrderMaster WHERE BillNo = 'R1'"));
            // SD_Inv_Stock starts empty, so the count of 2 can only come from R1 receiving its 2
            // of M1; R2's failure adds nothing.
            Assert.Equal(2, Stock("M1"));
            Assert.Equal(0, Convert.ToInt32(ErpDb.Scalar("SELECT COUNT(*) FROM BC_Sal_OrderMaster WHERE BillNo IN ('R2', 'R3', 'R4') AND OutBillNo IS NOT NULL")));
            Assert.Equal("", Logs("R3") + Logs("R4"));
        }
    }
}
