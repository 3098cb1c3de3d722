/*
 * Runs the TmcDataCenter worker against seeded shops, sessions, sellers and queued platform
 * messages. It then checks which messages were confirmed or failed, which users and groups were
 * registered, and that a closed trade updated the matching ERP order. After the worker stops, a
 * newly queued message must stay queued.
 */
using System;
using System.Threading;
using Xunit;

namespace DordaNia.Tests
{
    public class TmcTests
    {
        // 会话有效的淘宝店铺开通消息服务、按公司代码分组并连接；它的消息确认后在 20 秒一批里提交到 ERP 订单；不认识的卖家的消息失败；会话被拒的店铺不参与；
        // 停止后连接关闭，不再收消息。
        [Fact]
        public void MessagesOfKnownSellersAreConfirmedAndCommitted()
        {
            ErpDb.Clear("Bas_Shop", "BC_Bas_Session", "Bas_Company", "BC_Sal_OrderMaster", "Platform_Trade", "Platform_Seller", "Platform_TmcUser",
                "Platform_TmcGroup", "Platform_TmcMessage");
            ErpDb.Exec("INSERT INTO Bas_Company (CompanyID, CompanyCode) VALUES ('C1', 'CC1')");
            ErpDb.Exec("INSERT INTO Bas_Shop (CompanyID, ShopID, SellCode, OnlineType) VALUES ('C1', 'SH1', 't1', 0), ('C1', 'SH2', 't2', 0)");
            // SH2's session key is empty, so the test expects no user or group for t2, even though
            // Platform_Seller holds a key for it.
            ErpDb.Exec("INSERT INTO BC_Bas_Session (CompanyID, ShopID, Appkey, AppSecret, APIUrl, Nick, SessionKey, OnLineTypeDesc) VALUES ('C1', 'SH1', 'K1', 'S1', 'gw', 't1', 'sk1', '0'), ('C1', 'SH2', 'K1', 'S1', 'gw', 't2', '', '0')");
            ErpDb.Exec("INSERT INTO Platform_Seller (Nick, SessionKey) VALUES ('t1', 'sk1'), ('t2', 'sk2')");
            ErpDb.Exec("INSERT INTO Platform_Trade (Nick, Tid, Status) VALUES ('t1', 'T1', 'TRADE_CLOSED')");
            ErpDb.Exec("INSERT INTO BC_Sal_OrderMaster (CompanyID, BillNo, ShopID, ShopBillNo, OperStatus) VALUES ('C1', 'O1', 'SH1', 'T1', 3)");
            // The first message refers to trade T1, which is marked TRADE_CLOSED. The second comes
            // from nick ghost, which has no session or seller row.
            ErpDb.Exec("INSERT INTO Platform_TmcMessage (AppKey, UserNick, Topic, Content) VALUES ('K1', 't1', 'taobao_trade_TradeClose', '{\"tid\":\"T1\"}'), ('K1', 'ghost', 'taobao_trade_TradeClose', '{\"tid\":\"T9\"}')");

            ErpDb.RunWorker(new TmcDataCenter(), () =>
                Assert.True(ErpDb.Until(() => Convert.ToInt32(ErpDb.Scalar("SELECT OperStatus FROM BC_Sal_OrderMaster")) == 8, 40)));

            Assert.Equal("confirmed,failed", ErpDb.Scalar("SELECT GROUP_CONCAT(Status ORDER BY ID) FROM Platform_TmcMessage"));
            Assert.Equal("K1|t1", ErpDb.Scalar("SELECT GROUP_CONCAT(CONCAT(AppKey, '|', Nick)) FROM Platform_TmcUser"));
            Assert.Equal("CC1|t1", ErpDb.Scalar("SELECT GROUP_CONCAT(CONCAT(GroupName, '|', Nick)) FROM Platform_TmcGroup"));
            ErpDb.Exec("INSERT INTO Platform_TmcMessage (AppKey, UserNick, Topic, Content) VALUES ('K1', 't1', 'taobao_trade_TradeClose', '{\"tid\":\"T1\"}')");
            // The pause gives a running worker time to take the message, so the row staying queued
            // shows the worker has stopped.
            Thread.Sleep(3000);
            Assert.Equal("queued", ErpDb.Scalar("SELECT Status FROM Platform_TmcMessage ORDER BY ID DESC LIMIT 1"));
        }
    }
}
