/*
 * Exercises the audit and merge workers against a seeded ERP database. Setup clears the tables,
 * and Company and Order seed parameters, shops, stock and orders. Each test then runs a worker
 * through ErpDb.RunWorker and polls with ErpDb.Until until the expected rows appear. Audit results
 * are read back through Log as an ErrorType|AuditResult|Warning string, and outbound platform
 * calls are checked through the Platform_Post rows they leave. Order seeds one default order, and
 * each bill changes only the fields its name refers to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace DordaNia.Tests
{
    public class AuditTests
    {
        static void Setup()
        {
            // Every table the tests read or seed is cleared first, so each test starts from the
            // same state whatever order the tests run in. U1 is the audit user that every rule
            // from Company points to, and materials M1 to M3 carry codes X1 to X3 so detail lines
            // can be checked code against ID.
            ErpDb.Clear("BC_Bas_JobSetting", "BC_Bas_ExpressArea", "BC_Bas_StockRuleSetting", "BC_Bas_AuditRule", "Sys_User", "Sys_ParameterDetail",
                "Bas_Shop", "SD_Mat_Material", "SD_Inv_Stock", "BC_Sal_OrderMaster", "BC_Sal_OrderDetail", "BC_Sal_OrderSize", "BC_Sal_OrderReceipt",
                "BC_Log_AuditSal", "BC_Log_Order", "Platform_Trade", "Platform_Refund", "Platform_Post");
            ErpDb.Exec("INSERT INTO Sys_User (UserID, UserName) VALUES ('U1', '审核员')");
            ErpDb.Exec("INSERT INTO SD_Mat_Material (MaterialID, MaterialCode) VALUES ('M1', 'X1'), ('M2', 'X2'), ('M3', 'X3')");
        }

        /// <summary>
        /// 一家公司：审核参数（0789 取 payCheck，其余关），每个平台类型一条审核规则与一个店铺，W1 仓的库存。
        /// </summary>
        static void Company(string company, string payCheck, params int[] onlineTypes)
        {
            // BC026, BC051, BC054 and BC082 are set to '0' and BC019 to '1' by SysParaCode, while
            // 0789 is keyed by SysParaID and takes payCheck.
            foreach (var code in new[] { "BC026", "BC051", "BC054", "BC082" })
                ErpDb.Exec("INSERT INTO Sys_ParameterDetail (CompanyID, SysParaCode, SysParaValue) VALUES (@p0, @p1, '0')", company, code);
            ErpDb.Exec("INSERT INTO Sys_ParameterDetail (CompanyID, SysParaCode, SysParaValue) VALUES (@p0, 'BC019', '1')", company);
            ErpDb.Exec("INSERT INTO Sys_ParameterDetail (CompanyID, SysParaID, SysParaValue) VALUES (@p0, '0789', @p1)", company, payCheck);
            foreach (var t in onlineTypes)
            {
                ErpDb.Exec("INSERT INTO BC_Bas_AuditRule (CompanyID, RuleID, OnlineType, AuditUserID) VALUES (@p0, @p1, @p2, 'U1')", company, "AR" + t, t);
                // Shop SH{t} gets seller nick {company}nick{t}, and the Platform_Trade and
                // Platform_Refund rows in the tests use exactly that form, e.g. C2nick13 for C2's
                // type-13 shop.
                ErpDb.Exec("INSERT INTO Bas_Shop (CompanyID, ShopID, SellCode, OnlineType) VALUES (@p0, @p1, @p2, @p3)", company, "SH" + t, company + "nick" + t, t);
            }
            // M1 and M2 have 100 in W1 but M3 only 1, so a line of M3 with quantity 5 is short by
            // 4.
            ErpDb.Exec("INSERT INTO SD_Inv_Stock (CompanyID, StockID, MaterialID, SizeID, Qty) VALUES (@p0, 'W1', 'M1', 'S1', 100), (@p0, 'W1', 'M2', 'S1', 100), (@p0, 'W1', 'M3', 'S1', 1)", company);
        }

        /// <summary>
        /// 一张完整、已付款的淘宝订单，set 为 (列, 值) 对，改写默认值；一行明细：M1/X1 数量 1 折扣 1。
        /// </summary>
        static void Order(string company, string billNo, params object[] set)
        {
            // The defaults give a paid order whose PayAmount equals PayAmountBakUp (100) and whose
            // required fields are filled. PRESENT and NOPARAM pass audit with them, so each other
            // bill fails only on what it overrides.
            var cols = new Dictionary<string, object>
            {
                { "CompanyID", company }, { "BillNo", billNo }, { "ShopID", "SH0" }, { "BuyerCode", billNo }, { "BillDate", DateTime.Now },
                { "StockID", "W1" }, { "PayAmount", 100m }, { "PayAmountBakUp", 100m }, { "OnlineType", 0 }, { "OperStatus", 3 },
                { "BuyerMobileTel", "13800000000" }, { "ConsigneeName", "张三" }, { "Address", "文一路1号" }, { "Province", "浙江" }, { "City", "杭州" },
                { "PersonnelID", "P1" }, { "VendCustID", "EX1" }, { "SendContact_ID", "SC1" }, { "CancelContact_ID", "CC1" }, { "ModifyDTM", DateTime.Now }
            };
            var line = new Dictionary<string, object> { { "MaterialID", "M1" }, { "MaterialCode", "X1" }, { "MaterialShortName", "鞋" }, { "Qty", 1 }, { "Discount", 1m } };
            // set is read in pairs, and a name starting with "d." goes to the detail line:
            // "d.Qty", 5 sets line["Qty"] to 5, while "PayAmount", 50m sets the master column. An
            // odd-length set throws IndexOutOfRangeException at set[i + 1].
            for (int i = 0; i < set.Length; i += 2)
            {
                var name = (string)set[i];
                if (name.StartsWith("d.")) line[name.Substring(2)] = set[i + 1];
                else cols[name] = set[i + 1];
            }
            Insert("BC_Sal_OrderMaster", cols);
            // CompanyID and BillNo are assigned after the overrides, so a "d.BillNo" pair cannot
            // detach the line from its master.
            line["CompanyID"] = company;
            line["BillNo"] = billNo;
            Insert("BC_Sal_OrderDetail", line);
            // The size row copies the detail's MaterialID and Qty and always uses S1, the only
            // size stocked, so SHORT's 5 of M3 meets a stock of 1.
            ErpDb.Exec("INSERT INTO BC_Sal_OrderSize (CompanyID, BillNo, MaterialID, SizeID, Qty) VALUES (@p0, @p1, @p2, 'S1', @p3)", company, billNo, line["MaterialID"], line["Qty"]);
        }

        static void Insert(string table, Dictionary<string, object> cols)
        {
            var names = cols.Keys.ToList();
            // Column names come from the dictionary keys and the placeholders follow them in the
            // same order. For example, keys CompanyID, BillNo give "(CompanyID, BillNo) VALUES
            // (@p0, @p1)", with the values passed positionally.
            ErpDb.Exec("INSERT INTO " + table + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", names.Select((n, i) => "@p" + i)) + ")",
                names.Select(n => cols[n]).ToArray());
        }

        static string Log(string billNo)
        {
            // With no log row Scalar returns nothing, and CONCAT returns NULL if any part is NULL.
            // Convert.ToString turns either into "", which RunUntilLogged treats as not yet
            // logged.
            return Convert.ToString(ErpDb.Scalar("SELECT CONCAT(ErrorType, '|', AuditResult, '|', Warning) FROM BC_Log_AuditSal WHERE BillNo = @p0", billNo));
        }

        static void RunUntilLogged(params string[] billNos)
        {
            // The audit worker runs with the filter "onlinetype<>4" while the check waits, with a
            // limit of 60, for every bill to have a log. On timeout the assertion message lists
            // the bills still without one.
            ErpDb.RunWorker(new BitAuditDataCenter("onlinetype<>4"), () =>
                Assert.True(ErpDb.Until(() => billNos.All(b => Log(b) != ""), 60), string.Join(",", billNos.Where(b => Log(b) == ""))));
        }

        // 一轮先合并订单（停用的公司之后的公司照常）、设默认物流与仓库，再审核：完整已付款的订单审核生效并回传淘宝轨迹，缺字段的被拒并记原因。
        [Fact]
        public void OnePassMergesAssignsAndAuditsTheRuleOrders()
        {
            Setup();
            Company("C1", "1", 0);
            // C0 is disabled and listed before C1, so C1's orders are processed only if a disabled
            // company does not stop the pass.
            ErpDb.Exec("INSERT INTO BC_Bas_JobSetting (JobName, CompanyID, IsRun) VALUES ('SalOrderOther', 'C0', 0), ('SalOrderOther', 'C1', 1)");
            ErpDb.Exec("INSERT INTO BC_Bas_ExpressArea (CompanyID, Province, VendCustID) VALUES ('C1', NULL, 'EX9')");
            ErpDb.Exec("INSERT INTO BC_Bas_StockRuleSetting (CompanyID, RuleID, StockID) VALUES ('C1', 'R1', 'W1')");
            ErpDb.Exec("INSERT INTO Platform_Trade (Nick, Tid, Status) VALUES ('C1nick0', 'T1', 'WAIT_SELLER_SEND_GOODS')");
            // A1 and A2 share buyer B1 and platform bill T1 and lack stock and carrier, at 50
            // each. The expected result folds both into A1: 50 + 50 gives 100.00 and two detail
            // lines, with W1 from rule R1 and EX9 from the area row whose Province is NULL.
            Order("C1", "A1", "BuyerCode", "B1", "ShopBillNo", "T1", "StockID", null, "VendCustID", null, "PayAmount", 50m, "PayAmountBakUp", 50m);
            Order("C1", "A2", "BuyerCode", "B1", "ShopBillNo", "T1", "StockID", null, "VendCustID", null, "PayAmount", 50m, "PayAmountBakUp", 50m);
            Order("C1", "A3", "PersonnelID", null);

            // A2 is not awaited because it is expected to be merged away and never logged.
            RunUntilLogged("A1", "A3");

            Assert.Equal("3|;审核成功!|", Log("A1"));
            Assert.Equal("4|W1|EX9|1|100.00|2", Convert.ToString(ErpDb.Scalar(
                "SELECT CONCAT_WS('|', BillStatus, StockID, VendCustID, SourceType, PayAmount, (SELECT COUNT(*) FROM BC_Sal_OrderDetail d WHERE d.BillNo = o.BillNo)) FROM BC_Sal_OrderMaster o WHERE BillNo = 'A1'")));
            Assert.Equal(0, Convert.ToInt32(ErpDb.Scalar("SELECT COUNT(*) FROM BC_Sal_OrderMaster WHERE BillNo = 'A2'")));
            // Both trace posts for T1 must appear, X_TO_SYSTEM before X_SERVICE_AUDITED.
            Assert.Equal("X_TO_SYSTEM,X_SERVICE_AUDITED", ErpDb.Scalar("SELECT GROUP_CONCAT(Action ORDER BY ID) FROM Platform_Post WHERE Kind = 'trace' AND No = 'T1'"));
            Assert.Equal("2|;营业员不能为空!|", Log("A3"));
            // A rejected order stays at BillStatus 0 and carries the same reason as its log.
            Assert.Equal(";营业员不能为空!", ErpDb.Scalar("SELECT AuditResult FROM BC_Sal_OrderMaster WHERE BillNo = 'A3' AND BillStatus = 0"));
            Assert.Equal(";审核成功!", ErpDb.Scalar("SELECT Msg FROM BC_Log_Order WHERE BillNo = 'A1'"));
        }

        // 审核的各项检查：未付款、货号与货品 ID 不符、折扣、实付金额（0789 关/警告/拒绝）、收款、库存不足（拒绝或警告）、库存检核出错、状态已变，以及生效退货单回传宝胜退款状态；
        // 公司没有审核参数时照常审核。
        [Fact]
        public void AuditChecksRejectWarnOrPass()
        {
            Setup();
            // C2 has types 0, 1 and 13, so shops SH0, SH1 and SH13 exist. C3 pairs 0789 '2' with
            // WF_StockWarn '1', C4 has 0789 '0', C5 has every parameter deleted, and C6 has
            // WF_StockWarn 'warn-and-pass'.
            Company("C2", "1", 0, 1, 13);
            Company("C3", "2", 0);
            Company("C4", "0", 0);
            Company("C5", "1", 0);
            ErpDb.Exec("DELETE FROM Sys_ParameterDetail WHERE CompanyID = 'C5'");
            Company("C6", "1", 0);
            ErpDb.Exec("INSERT INTO Sys_ParameterDetail (CompanyID, SysParaCode, SysParaValue) VALUES ('C6', 'WF_StockWarn', 'warn-and-pass')");
            ErpDb.Exec("INSERT INTO Sys_ParameterDetail (CompanyID, SysParaCode, SysParaValue) VALUES ('C3', 'WF_StockWarn', '1')");
            // T21 waits for payment (for UNPAID), T28 on the type-1 shop is closed (for CHANGED),
            // and RN1 on the type-13 shop is the refund that RETURN reports on.
            ErpDb.Exec("INSERT INTO Platform_Trade (Nick, Tid, Status) VALUES ('C2nick0', 'T21', 'WAIT_BUYER_PAY'), ('C2nick1', 'T28', 'TRADE_CLOSED')");
            ErpDb.Exec("INSERT INTO Platform_Refund (Nick, RefundNo, Status) VALUES ('C2nick13', 'RN1', 'WAIT_SELLER_AGREE')");
            Order("C2", "UNPAID", "ShopBillNo", "T21", "d.ShopBillNo", "T21");
            Order("C2", "MISMATCH", "d.MaterialCode", "X2");
            Order("C2", "DISCOUNT0", "d.Discount", 0m);
            Order("C2", "PRESENT", "d.Discount", 0m, "d.IsPresentGood", 1);
            // PAYDIFF keeps PayAmount 100 against a platform amount of 90. Under C2's 0789 '1' it
            // is rejected, and the same difference passes with a warning in C3 (PAYWARN) and
            // passes silently in C4 (PAYOFF).
            Order("C2", "PAYDIFF", "PayAmountBakUp", 90m);
            Order("C2", "RECEIPT");
            // A receipt of 60 against a PayAmount of 100 is expected to be rejected.
            ErpDb.Exec("INSERT INTO BC_Sal_OrderReceipt (CompanyID, BillNo, UseAmount) VALUES ('C2', 'RECEIPT', 60)");
            Order("C2", "SHORT", "d.MaterialID", "M3", "d.MaterialCode", "X3", "d.Qty", 5);
            Order("C2", "CHANGED", "OnlineType", 1, "ShopID", "SH1", "ShopBillNo", "T28");
            // The return has quantity -1 and amount -30 on the type-13 shop. The expected
            // Platform_Post row "3|30.00;X1:3" is refund status 3, amount 30.00 formatted with two
            // decimals, and item X1 with status 3.
            Order("C2", "RETURN", "OnlineType", 13, "ShopID", "SH13", "SaleType", 1, "SourceType", 2, "ReturnStockID", "W1", "PayAmount", -30m, "PayAmountBakUp", null,
                "d.Qty", -1, "d.SourceBillNo", "S0", "d.OrderRefundFlgID", "RF1", "d.RefundNo", "RN1", "d.Amount", -30m);
            Order("C3", "PAYWARN", "PayAmountBakUp", 90m);
            Order("C3", "SHORTWARN", "d.MaterialID", "M3", "d.MaterialCode", "X3", "d.Qty", 5);
            Order("C4", "PAYOFF", "PayAmountBakUp", 90m);
            Order("C5", "NOPARAM");
            Order("C6", "CHECKFAIL");

            RunUntilLogged("UNPAID", "MISMATCH", "DISCOUNT0", "PRESENT", "PAYDIFF", "RECEIPT", "SHORT", "CHANGED", "RETURN", "PAYWARN", "SHORTWARN", "PAYOFF", "NOPARAM", "CHECKFAIL");

            Assert.Equal("2|;没有付款的订单不能送审!|", Log("UNPAID"));
            Assert.Equal("2|;货号[X2]和货品ID[M1]对应的货号不匹配!|", Log("MISMATCH"));
            Assert.Equal("2|;折扣不能为0!|", Log("DISCOUNT0"));
            Assert.Equal("3|;审核成功!|", Log("PRESENT"));
            Assert.Equal("2|订单结算金额与网上订单的实付金额不一样！请检查订单结算金额是否等于90.00|", Log("PAYDIFF"));
            Assert.Equal("2|;结算金额必须等于收款信息金额!|", Log("RECEIPT"));
            Assert.Equal("2|;库存不足!;尺码：S1;库存:1|", Log("SHORT"));
            Assert.Equal("2|;订单状态已经发生变化,不能审核!|;线上订单[T28]已关闭！", Log("CHANGED"));
            // Besides the rejection, the closed platform order leaves CHANGED at BillStatus 8.
            Assert.Equal(8, Convert.ToInt32(ErpDb.Scalar("SELECT BillStatus FROM BC_Sal_OrderMaster WHERE BillNo = 'CHANGED'")));
            Assert.Equal("3|;审核成功!|", Log("RETURN"));
            Assert.Equal("3|30.00;X1:3", ErpDb.Scalar("SELECT CONCAT(Action, '|', Body) FROM Platform_Post WHERE Kind = 'refundStatus' AND No = 'RN1'"));
            Assert.Equal("3|;审核成功!|;订单结算金额与网上订单的实付金额不一样！线上实付金额为:90.00;当前系统结算金额为:100.00", Log("PAYWARN"));
            Assert.Equal("3|;审核成功!|库存不足!;尺码：S1;库存:1", Log("SHORTWARN"));
            Assert.Equal("3|;审核成功!|", Log("PAYOFF"));
            Assert.Equal("3|;审核成功!|", Log("NOPARAM"));
            // Only the start is compared: the worker's log is expected to carry the database error
            // raised while it checks C6.
            Assert.StartsWith("2|;Data too long for column 'ParamValue'", Log("CHECKFAIL"));
        }

        // 合并与默认物流的线程：每家到期的公司在同一轮里都运行，不因前面的公司而等上一个间隔。
        [Fact]
        public void MergeThreadRunsEveryDueCompanyInOnePass()
        {
            Setup();
            // Both companies are due with MINUTE 60, and each gets two orders from buyer B1, so
            // four rows exist before the run.
            ErpDb.Exec("INSERT INTO BC_Bas_JobSetting (JobName, CompanyID, IsRun, MINUTE) VALUES ('SalOrderOther', 'C1', 1, 60), ('SalOrderOther', 'C2', 1, 60)");
            foreach (var c in new[] { "C1", "C2" })
            {
                Order(c, c + "-1", "BuyerCode", "B1");
                Order(c, c + "-2", "BuyerCode", "B1");
            }

            // The wait ends only when four orders have become two, one merged order per company
            // within the same pass.
            ErpDb.RunWorker(new SalOrderOtherDataCenter(), () =>
                Assert.True(ErpDb.Until(() => Convert.ToInt32(ErpDb.Scalar("SELECT COUNT(*) FROM BC_Sal_OrderMaster")) == 2)));
        }
    }
}
