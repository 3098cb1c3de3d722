/*
 * Seeds an ERP test database with a job setting, stock rules, orders and per-warehouse stock, then
 * runs the StockRuleSettingForCheckInvDataCenter worker until a test-supplied condition holds. The
 * tests then check which warehouse each order got and what was written to the rule and order logs.
 * Setup must run first because it clears every table the other helpers write to. StockOf and Log
 * serve both the polling condition and the final asserts.
 */
using System;
using Xunit;

namespace DordaNia.Tests
{
    public class StockRuleTests
    {
        static void Setup(bool split)
        {
            ErpDb.Clear("BC_Bas_JobSetting", "BC_Bas_StockRuleSetting", "BC_Sal_OrderMaster", "BC_Sal_OrderDetail", "BC_Sal_OrderSize",
                "SD_Inv_Stock", "Sys_ParameterDetail", "BC_Log_SalStockRule", "BC_Log_Order");
            ErpDb.Exec("INSERT INTO BC_Bas_JobSetting (JobName, CompanyID, IsRun, MINUTE) VALUES ('StockRuleSettingForCheckInv', 'C1', 1, 60)");
            // Rule R1 has no shop and lists W1 before W2 by priority. R2 is bound to shop SH2 and
            // has no warehouse, which is what leaves order O2 without a candidate list.
            ErpDb.Exec("INSERT INTO BC_Bas_StockRuleSetting (CompanyID, RuleID, ShopID, StockID, Priority) VALUES ('C1', 'R1', NULL, 'W1', 1), ('C1', 'R1', NULL, 'W2', 2), ('C1', 'R2', 'SH2', NULL, 1)");
            if (split) ErpDb.Exec("INSERT INTO Sys_ParameterDetail (CompanyID, SysParaCode, SysParaValue) VALUES ('C1', 'BC064', '1')");
        }

        /// <summary>
        /// 一张订单：每行 (物料, 数量)，尺码都为 S1，行号从 1 起。
        /// </summary>
        static void Order(string billNo, string shop, int sourceType, params object[] lines)
        {
            ErpDb.Exec("INSERT INTO BC_Sal_OrderMaster (CompanyID, BillNo, ShopID, SourceType) VALUES ('C1', @p0, @p1, @p2)", billNo, shop, sourceType);
            // Arguments alternate material and quantity, so the loop steps by 2 and i / 2 + 1
            // gives sequence numbers 1, 2 and so on.
            for (int i = 0; i < lines.Length; i += 2)
            {
                ErpDb.Exec("INSERT INTO BC_Sal_OrderDetail (CompanyID, BillNo, Sequence, MaterialID, MaterialCode, Qty) VALUES ('C1', @p0, @p1, @p2, @p2, @p3)", billNo, i / 2 + 1, lines[i], lines[i + 1]);
                // Each size row repeats its detail row with size S1, the same size Stock writes,
                // so stock and demand match.
                ErpDb.Exec("INSERT INTO BC_Sal_OrderSize (CompanyID, BillNo, Sequence, MaterialID, SizeID, Qty) VALUES ('C1', @p0, @p1, @p2, 'S1', @p3)", billNo, i / 2 + 1, lines[i], lines[i + 1]);
            }
        }

        static void Stock(string stock, string material, int qty)
        {
            ErpDb.Exec("INSERT INTO SD_Inv_Stock (CompanyID, StockID, MaterialID, SizeID, Qty) VALUES ('C1', @p0, @p1, 'S1', @p2)", stock, material, qty);
        }

        static object StockOf(string billNo)
        {
            // The tests treat a DBNull result as an unassigned order and a string as the warehouse
            // chosen.
            return ErpDb.Scalar("SELECT StockID FROM BC_Sal_OrderMaster WHERE BillNo = @p0", billNo);
        }

        static string Log(string billNo)
        {
            // Convert.ToString turns a null or DBNull aggregate into an empty string, so a check
            // of != "" means a log message exists.
            return Convert.ToString(ErpDb.Scalar("SELECT GROUP_CONCAT(Msg) FROM BC_Log_SalStockRule WHERE BillNo = @p0", billNo));
        }

        static void Run(Func<bool> done)
        {
            ErpDb.RunWorker(new StockRuleSettingForCheckInvDataCenter(), () => Assert.True(ErpDb.Until(done)));
        }

        // 第一个仓不够、第二个仓够的订单分到第二个仓。
        [Fact]
        public void OrderGoesToTheFirstWarehouseThatCoversIt()
        {
            Setup(false);
            Order("O1", "SH1", 0, "M1", 2);
            Stock("W1", "M1", 1);
            Stock("W2", "M1", 5);

            // W1 holds 1 of the 2 units needed and is passed over, while W2 holds 5 and covers the
            // order.
            Run(() => StockOf("O1") is string);

            Assert.Equal("W2", StockOf("O1"));
        }

        // 没有候选仓、哪里都没库存的订单不分仓，原因记在分仓日志；BC064 允许时拆出新单；合并订单和只有一行的订单不拆，原因记在订单日志。
        [Fact]
        public void ShortOrdersAreSplitOrRefusedWithTheReason()
        {
            Setup(true);
            Order("O2", "SH2", 0, "M1", 1);
            Order("O3", "SH1", 0, "M9", 1);
            Order("O4", "SH1", 0, "M1", 1, "M2", 1);
            Order("O5", "SH1", 1, "M1", 1, "M2", 1);
            Order("O6", "SH1", 0, "M2", 1);
            Stock("W1", "M1", 1);
            Stock("W1", "M2", 0);
            Stock("W2", "M1", 0);
            Stock("W2", "M2", 0);

            Run(() => Log("O5") != "" && Log("O6") != "" && StockOf("O4") is string);

            // O4 needs M1 and M2, and only W1's single M1 is in stock. The test expects O4 to keep
            // only its M1 line and go to W1, with M2 moved to the new bill O4-1.
            Assert.Equal("W1", StockOf("O4"));
            Assert.Equal("M2", ErpDb.Scalar("SELECT MaterialID FROM BC_Sal_OrderDetail WHERE BillNo = 'O4-1'"));
            Assert.Equal(1, Convert.ToInt32(ErpDb.Scalar("SELECT COUNT(*) FROM BC_Sal_OrderDetail WHERE BillNo = 'O4'")));
            Assert.Equal("库存不足自动拆单！规则内码:R1", ErpDb.Scalar("SELECT Msg FROM BC_Log_Order WHERE BillNo = 'O4-1'"));
            Assert.Equal("合并的订单，不能拆单！", Log("O5"));
            Assert.EndsWith("明细只有一行，不能拆分！", Log("O6"));
            foreach (var billNo in new[] { "O2", "O3", "O5", "O6" }) Assert.True(StockOf(billNo) is DBNull, billNo);
            Assert.Equal("该订单找不到相关的仓库列表！", Log("O2"));
            Assert.StartsWith("查不到库存！", Log("O3"));
        }
    }
}
