/*
 * Drives the platform-facing workers against the platform tables Platform_Item, Platform_Trade and
 * Platform_Refund, which are keyed by shop nick. It covers stock push, order download in
 * look-back, resumed-page and paid-date modes, item caching, proportional stock spread and refund
 * download. Setup clears every table involved and maps material M1 to the outer code X1 used by
 * platform rows. Shop links a company shop to a nick, and Param adds a company parameter by ID or
 * by code. Each test waits on a database condition while the worker runs, then checks results.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace DordaNia.Tests
{
    public class PlatformJobsTests
    {
        static void Setup()
        {
            ErpDb.Clear("Bas_Shop", "BC_Bas_Session", "Sys_ParameterDetail", "Sys_User", "SD_Mat_Material", "SD_Inv_Stock", "BC_Bas_JobSetting",
                "Platform_Item", "Platform_Trade", "Platform_Refund", "BC_Sal_OrderMaster", "BC_Sal_OrderDetail", "BC_Sal_OrderSize", "BC_Log",
                "BC_Log_SalDownd", "BC_Inv_SyncPlan", "BC_Inv_SyncPlanStock", "BC_Inv_UpdateTime", "BC_Inv_AutoResetShop", "BC_Bas_MerchInfoCache",
                "BC_Sal_Refund", "BC_Log_Refund");
            // Platform rows carry OuterId X1, and this row is what lets them resolve to ERP
            // material M1.
            ErpDb.Exec("INSERT INTO SD_Mat_Material (MaterialID, MaterialCode) VALUES ('M1', 'X1')");
        }

        static void Shop(string company, string shop, int onlineType, string nick, string stock = "W1")
        {
            // The shop name repeats the shop ID, the nick goes both to SellCode and to the session
            // row, and the stock defaults to W1.
            ErpDb.Exec("INSERT INTO Bas_Shop (CompanyID, ShopID, ShopName, SellCode, OnlineType, StockID) VALUES (@p0, @p1, @p1, @p2, @p3, @p4)", company, shop, nick, onlineType, stock);
            ErpDb.Exec("INSERT INTO BC_Bas_Session (CompanyID, ShopID, Nick, AppSecret) VALUES (@p0, @p1, @p2, 'secret')", company, shop, nick);
        }

        static void Param(string company, string id, string code, string value)
        {
            // Callers set either SysParaID or SysParaCode and pass null for the other.
            ErpDb.Exec("INSERT INTO Sys_ParameterDetail (CompanyID, SysParaID, SysParaCode, SysParaValue) VALUES (@p0, @p1, @p2, @p3)", company, id, code, value);
        }

        static void Item(string nick, string numIid, DateTime modified)
        {
            // Every item starts at quantity 0, so a non-zero quantity shows that a push reached
            // it.
            ErpDb.Exec("INSERT INTO Platform_Item (Nick, NumIid, OuterId, SizeID, Qty, Modified) VALUES (@p0, @p1, 'X1', 'S1', 0, @p2)", nick, numIid, modified);
        }

        static int ItemQty(string nick)
        {
            return Convert.ToInt32(ErpDb.Scalar("SELECT Qty FROM Platform_Item WHERE Nick = @p0", nick));
        }

        static void Trade(string nick, string tid, string status, DateTime modified, DateTime? paid = null)
        {
            // Each trade is 99.5 for 2 of X1 in size S1; without a paid time, PayTime equals
            // Modified.
            ErpDb.Exec("INSERT INTO Platform_Trade (Nick, Tid, Status, BuyerNick, PayAmount, Modified, PayTime, ReceiverName, OuterId, SizeID, Qty) VALUES (@p0, @p1, @p2, 'buyer', 99.5, @p3, @p4, '张三', 'X1', 'S1', 2)",
                nick, tid, status, modified, paid ?? modified);
        }

        static string Orders()
        {
            // Returns the shop bill numbers sorted and comma-joined, or an empty string when no
            // order exists.
            return Convert.ToString(ErpDb.Scalar("SELECT GROUP_CONCAT(ShopBillNo ORDER BY ShopBillNo) FROM BC_Sal_OrderMaster"));
        }

        /// <summary>
        /// 订单下载：公司开启自动下载（0782），间隔 10 分钟（0783），操作员 U1（0787）。
        /// </summary>
        static void OrderCompany()
        {
            Setup();
            Shop("C1", "SH0", 0, "n0");
            Param("C1", "0782", null, "1");
            Param("C1", "0783", null, "10");
            Param("C1", "0787", null, "U1");
            ErpDb.Exec("INSERT INTO Sys_User (UserID, UserCode) VALUES ('U1', 'u1')");
        }

        // 店铺在平台上的商品数量跟随其仓库的 ERP 库存；另一个平台类型的店铺、时间段外的方案、没开自动同步的公司不动。
        [Fact]
        public void StockPushFollowsTheShopWarehouses()
        {
            Setup();
            // C2 differs from C1 only in 0784, so C2's shop SH9 is the case of a company without
            // automatic sync.
            Param("C1", "0784", null, "1");
            Param("C1", "0785", null, "0");
            Param("C2", "0784", null, "0");
            Shop("C1", "SH1", 0, "n1");
            Shop("C1", "SH4", 4, "n4");
            Shop("C1", "SH5", 0, "n5");
            Shop("C2", "SH9", 0, "n9");
            // The plan window starts two hours from now and lasts one minute, so SH5 is outside
            // its sync time for the whole test.
            var later = DateTime.Now.AddHours(2).TimeOfDay;
            ErpDb.Exec("INSERT INTO BC_Inv_SyncPlan (CompanyID, BillNo, ShopID, InvTimeAction, InvBegin, InvEnd, `Interval`) VALUES ('C1', 'P1', 'SH5', '1', @p0, @p1, 0)", later, later.Add(TimeSpan.FromMinutes(1)));
            ErpDb.Exec("INSERT INTO BC_Inv_SyncPlanStock (CompanyID, BillNo, StockID) VALUES ('C1', 'P1', 'W1')");
            // SH1 uses warehouse W1, so n1 must reach 7, not 10 from W1 plus W2; the 5 belongs to
            // another company.
            ErpDb.Exec("INSERT INTO SD_Inv_Stock (CompanyID, StockID, MaterialID, SizeID, Qty) VALUES ('C1', 'W1', 'M1', 'S1', 7), ('C1', 'W2', 'M1', 'S1', 3), ('C2', 'W1', 'M1', 'S1', 5)");
            foreach (var nick in new[] { "n1", "n4", "n5", "n9" }) Item(nick, nick + "-1", DateTime.Now);

            // The filter argument excludes OnlineType 4, which is why SH4 stays at 0.
            ErpDb.RunWorker(new StockDataCenter("onlinetype<>4"), () => Assert.True(ErpDb.Until(() => ItemQty("n1") == 7)));

            Assert.Equal(0, ItemQty("n4") + ItemQty("n5") + ItemQty("n9"));
        }

        // 按 BC016 天、BC036 小时分段回看，窗口内的平台交易下载为订单且只下一次，窗口外的不下；每个店铺记一行 BC_Log。
        [Fact]
        public void OrdersInsideTheLookBackWindowAreDownloadedOnce()
        {
            OrderCompany();
            // With BC016 at 2 days and BC036 at 24 hours, T1 (modified 30 hours back) lies inside
            // the two days and T2 (three days back) lies outside.
            Param("C1", null, "BC016", "2");
            Param("C1", null, "BC036", "24");
            Trade("n0", "T1", "WAIT_SELLER_SEND_GOODS", DateTime.Now.AddHours(-30));
            Trade("n0", "T2", "WAIT_SELLER_SEND_GOODS", DateTime.Now.AddDays(-3));

            ErpDb.RunWorker(new OrderDataCenter("onlinetype<>4"), () =>
                Assert.True(ErpDb.Until(() => Convert.ToInt32(ErpDb.Scalar("SELECT COUNT(*) FROM BC_Log WHERE ShopID = 'SH0'")) > 1)));

            Assert.Equal("T1", Orders());
            // 99.50 is the trade amount, 3 is the OperStatus the worker sets, and u1 is the code
            // of operator U1 named by 0787.
            Assert.Equal("99.50|3|u1", ErpDb.Scalar("SELECT CONCAT_WS('|', PayAmount, OperStatus, (SELECT UserCode FROM Sys_User)) FROM BC_Sal_OrderMaster"));
            // The detail row's material comes from OuterId X1 through SD_Mat_Material.
            Assert.Equal("M1", ErpDb.Scalar("SELECT MaterialID FROM BC_Sal_OrderDetail"));
            Assert.Equal("订单下载success", ErpDb.Scalar("SELECT MIN(Msg) FROM BC_Log WHERE CompanyID = 'C1' AND Nick = 'n0' AND Type = 1 AND IsAotuo = 1"));
        }

        // 待发货下载从保存的分页进度接着下：没下完的窗口先下完，只下待发货的交易。
        [Fact]
        public void WaitSendDownloadResumesFromTheSavedPage()
        {
            OrderCompany();
            // The saved row covers five to four days back, with pages 1 to 1 done out of
            // TotalCount 60 at 50 per page.
            ErpDb.Exec("INSERT INTO BC_Log_SalDownd (CompanyID, ShopID, OnlineType, Status, StartDTM, EndDTM, MinPageIndex, MaxPageIndex, PageSize, TotalCount) VALUES ('C1', 'SH0', '0', 'WAIT_SELLER_SEND_GOODS', @p0, @p1, 1, 1, 50, 60)",
                DateTime.Now.AddDays(-5), DateTime.Now.AddDays(-4));
            // Both trades, 108 hours (4.5 days) back, fall inside that saved window; only W1 has
            // the wait-send status.
            Trade("n0", "W1", "WAIT_SELLER_SEND_GOODS", DateTime.Now.AddHours(-108));
            Trade("n0", "W2", "TRADE_FINISHED", DateTime.Now.AddHours(-108));

            ErpDb.RunWorker(new OrderDataCenter("onlinetype<>4") { SetOrderStatusWaitSend = true }, () =>
            {
                Assert.True(ErpDb.Until(() => Orders() != ""));
                // The extra two seconds leave room for W2 to appear if status filtering failed.
                Thread.Sleep(2000);
            });

            Assert.Equal("W1", Orders());
        }

        // 按付款日期下载用参数 2007 的区间：区间内付款的交易下载，区间外的不下。
        [Fact]
        public void PaidDateDownloadUsesParameter2007()
        {
            OrderCompany();
            // The parameter is two timestamps joined by ';', here from ten to eight days back.
            Param("C1", "2007", null, DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd HH:mm:ss") + ";" + DateTime.Now.AddDays(-8).ToString("yyyy-MM-dd HH:mm:ss"));
            // Both trades were modified now, so only PayTime separates P1 (nine days back, inside)
            // from P2 (one day back, outside).
            Trade("n0", "P1", "WAIT_SELLER_SEND_GOODS", DateTime.Now, DateTime.Now.AddDays(-9));
            Trade("n0", "P2", "WAIT_SELLER_SEND_GOODS", DateTime.Now, DateTime.Now.AddDays(-1));

            ErpDb.RunWorker(new OrderDataCenter("onlinetype<>4") { SetOrderStatusWaitSend = true, downdByPayOrderByDate = true }, () =>
            {
                Assert.True(ErpDb.Until(() => Orders() != ""));
                Thread.Sleep(2000);
            });

            Assert.Equal("P1", Orders());
        }

        // 最近商品缓存：新店铺缓存全部商品，已缓存过的店铺只缓存最近一天改过的。
        [Fact]
        public void ItemCacheTakesAllItemsOfANewShopAndRecentOnesOfAKnownShop()
        {
            Setup();
            Shop("C1", "SHA", 0, "na");
            Shop("C1", "SHB", 0, "nb");
            // SHB already has cached item b0, while SHA has nothing cached.
            ErpDb.Exec("INSERT INTO BC_Bas_MerchInfoCache (CompanyID, ShopID, NumIid) VALUES ('C1', 'SHB', 'b0')");
            Item("na", "a-old", DateTime.Now.AddDays(-5));
            Item("na", "a-new", DateTime.Now);
            Item("nb", "b-old", DateTime.Now.AddDays(-5));
            Item("nb", "b-new", DateTime.Now);

            ErpDb.RunWorker(new ItemChaceDataCenter("onlinetype<>4") { isNearDay = true }, () =>
                Assert.True(ErpDb.Until(() => Convert.ToInt32(ErpDb.Scalar("SELECT COUNT(*) FROM BC_Bas_MerchInfoCache")) >= 4)));

            // b-old, five days old, is skipped because SHB was cached before; a-old is taken
            // because SHA was new.
            Assert.Equal("a-new,a-old,b-new,b0", ErpDb.Scalar("SELECT GROUP_CONCAT(NumIid ORDER BY NumIid) FROM BC_Bas_MerchInfoCache"));
        }

        // 自动调配：公司的库存按比例分到各店铺的平台商品。
        [Fact]
        public void AutoResetSpreadsTheCompanyStockOverItsShops()
        {
            Setup();
            Shop("C1", "SH1", 0, "n1");
            Shop("C1", "SH2", 4, "n2");
            // This job row for C1 with IsRun 1 enables the spread and has no MINUTE.
            ErpDb.Exec("INSERT INTO BC_Bas_JobSetting (JobName, CompanyID, IsRun) VALUES ('AutoReSetStock', 'C1', 1)");
            // C1 holds 7 + 4 = 11 of M1/S1 across both warehouses. 60% of that is 6.6 and 40% is
            // 4.4, and the test expects 6 and 4.
            ErpDb.Exec("INSERT INTO BC_Inv_AutoResetShop (CompanyID, ShopID, Ratio) VALUES ('C1', 'SH1', 60), ('C1', 'SH2', 40)");
            ErpDb.Exec("INSERT INTO SD_Inv_Stock (CompanyID, StockID, MaterialID, SizeID, Qty) VALUES ('C1', 'W1', 'M1', 'S1', 7), ('C1', 'W2', 'M1', 'S1', 4)");
            Item("n1", "i1", DateTime.Now);
            Item("n2", "i2", DateTime.Now);

            // SH2 has OnlineType 4 and still gets its share, since this worker takes no filter.
            ErpDb.RunWorker(new AutoReSetStockDataCenter(), () => Assert.True(ErpDb.Until(() => ItemQty("n2") == 4)));

            Assert.Equal(6, ItemQty("n1"));
        }

        // 店铺在平台上的退款下载到 ERP 且只一次，并记一行 BC_Log_Refund；距上次不到 BC053 秒的店铺等下一次，
        // 公司没有 BC053 时按 180 秒，排在它后面的店铺照常下载。
        [Fact]
        public void RefundsLandOnceAndRecentShopsWait()
        {
            Setup();
            Shop("C0", "SH9", 0, "r9");
            Shop("C1", "SH0", 0, "r0");
            Shop("C1", "SH14", 14, "r14");
            Param("C1", null, "BC053", "600");
            // SH14 was logged 60 seconds ago, within C1's 600. SH9 was logged 300 seconds ago, and
            // C0 has no BC053, so the 180-second default lets it run.
            ErpDb.Exec("INSERT INTO BC_Log_Refund (CompanyID, ShopID, AddDTM) VALUES ('C1', 'SH14', @p0), ('C0', 'SH9', @p1)", DateTime.Now.AddSeconds(-60), DateTime.Now.AddSeconds(-300));
            // Refunds reach shops through the nick; RF2 on SH14 must stay out.
            ErpDb.Exec("INSERT INTO Platform_Refund (Nick, RefundNo, Tid, Status) VALUES ('r0', 'RF1', 'T1', 'WAIT_SELLER_AGREE'), ('r14', 'RF2', 'T2', 'WAIT_SELLER_AGREE'), ('r9', 'RF0', 'T0', 'WAIT_SELLER_AGREE')");

            ErpDb.RunWorker(new RefundDataCenter(), () =>
            {
                Assert.True(ErpDb.Until(() => Convert.ToInt32(ErpDb.Scalar("SELECT COUNT(*) FROM BC_Log_Refund WHERE ShopID = 'SH0'")) == 1));
                // Five more seconds of running must add neither a second SH0 log row nor a second
                // copy of RF1.
                Thread.Sleep(5000);
            });

            Assert.Equal("RF0,RF1", ErpDb.Scalar("SELECT GROUP_CONCAT(RefundNo ORDER BY RefundNo) FROM BC_Sal_Refund"));
            Assert.Equal(1, Convert.ToInt32(ErpDb.Scalar("SELECT COUNT(*) FROM BC_Log_Refund WHERE ShopID = 'SH0'")));
        }
    }
}
