/*
 * Loads shop sessions from the database, registers them with the Taobao message service and relays
 * pushed messages to per-shop repositories. Start launches two background threads. The connection
 * thread waits for IsDbaActive to turn false and then runs UpdateRow, UpdateConnect and TmcGroup
 * once. Along that path, sessions whose keys fail are dropped, message permission and company
 * groups are set up, AllUsers is replaced, and one TmcClient is opened per app key and secret. The
 * push handler queues messages for known nicks into the static Messages queue, and the commit
 * thread drains that queue every 20 seconds.
 */
using BC.InterfaceLib.Repositories;
using FrmBCApi;
using FrmBCApi.TaoBaoAPI.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Top.Api;
using Top.Api.Domain;
using Top.Api.Request;
using Top.Api.Response;
using Top.Tmc;

namespace DordaNia
{
    public class TmcDataCenter : AbsDataCenter
    {
        /// <summary>
        /// Each pass commits whatever is queued and then sleeps 20 seconds, so a pushed message can
        /// wait about that long before it is committed. Once _IsRund.IsRund turns false, the loop
        /// ends after the current sleep.
        /// </summary>
        private void MuilMsgMethod()
        {
            while (_IsRund.IsRund)
            {
                CommitData();
                Thread.Sleep(TimeSpan.FromSeconds(20));
            }
        }
        private void CommitData()
        {
            // The queue is drained under the Messages lock one item at a time; the shops' commit
            // below runs outside it, so the push handler can go on enqueuing.
            object item = null;
            List<Message> Temp = new List<Message>();
            do
            {
                item = null;
                // Queue is not thread-safe, so the count read here is only a cheap pre-test, and
                // it is checked again under the lock before dequeuing.
                if (Messages.Count > 0)
                {
                    lock (Messages)
                    {
                        if (Messages.Count > 0)
                        {
                            item = Messages.Dequeue();
                            MessageArgs mess = item as MessageArgs;
                            // An item that is not a MessageArgs is dropped, but it is still
                            // non-null, so draining goes on.
                            if (mess != null)
                                Temp.Add(mess.Message);
                        }
                    }
                }
            } while (item != null);
            if (Temp.Count > 0)
            {
                // Each session receives only its own nick's messages. For example, three messages
                // for nick A and one for nick B give two groups, of three and one messages.
                var byNick = from m in Temp
                             group m by m.UserNick into x1
                             select x1;
                foreach (var nickMessages in byNick)
                {
                    List<TmcSessionInfo> users = null;
                    // AllUsers is replaced as a whole in UpdateConnect, so it is read under
                    // its own lock; ToArray takes a snapshot before filtering, and the commits
                    // below run outside the lock, so the push handler is not held up.
                    lock (AllUsers) users = AllUsers.ToArray().Where(s => s.Nick == nickMessages.Key).ToList();
                    // These messages are already off the queue and were confirmed in the push
                    // handler, so they are lost here apart from the console line.
                    if (users.Count == 0)
                    {
                        Console.WriteLine(nickMessages.Key + "，授权信息获取不到！");
                        continue;
                    }
                    // One nick can map to several sessions, for example different shops or
                    // companies, and each of them commits the same full message list.
                    foreach (var itemUser in users)
                    {
                        TmcRepositories rep = new TmcRepositories(itemUser, nickMessages.ToList());
                        // Errors raised during Commit are reported through CallBackException
                        // rather than stopping the loop over shops.
                        rep.CallBackException = new Action<object, string>(CallBackException);
                        rep.Commit();
                    }
                }
            }
        }
        List<TmcSessionInfo> AllUsers = new List<TmcSessionInfo>();
        /// <summary>
        /// The queue is static, so it is shared by every instance. It holds the MessageArgs objects
        /// the push handler received.
        /// </summary>
        static Queue Messages = new Queue();
        string ServiceUrl = "ws://mc.api.taobao.com/";
        Thread MuilMsg = null;
        Thread RundConnection = null;
        /// <summary>
        /// The clients opened in UpdateConnect are kept here so that Stop can close them.
        /// </summary>
        List<TmcClient> Current = new List<TmcClient>();
        /// <summary>
        /// Both threads are created here but run only after Start. They are background threads, so
        /// they do not keep the process alive.
        /// </summary>
        public TmcDataCenter()
            : base()
        {
            Name = "淘宝消息服务线程";
            MuilMsg = new Thread(new ThreadStart(MuilMsgMethod));
            MuilMsg.IsBackground = true;
            RundConnection = new Thread(new ThreadStart(Rund));
            RundConnection.IsBackground = true;
        }
        /// <summary>
        /// The TMC user is queried with the app key alone. An API error stops at once and leaves
        /// TopUser unset. A null user triggers a permit with the session key and then a fresh
        /// query, at most three permits in all: query, permit, query, permit, query, permit, then
        /// stop. The result of the last permit is not re-queried. TopUser later decides whether the
        /// session survives in UpdateConnect.
        /// </summary>
        private void CheckTopUser(TmcSessionInfo user)
        {
            int ReTry = 3;
            do
            {
                ITopClient client = new DefaultTopClient(user.APIUrl, user.Appkey, user.AppSecret);
                TmcUserGetRequest req = new TmcUserGetRequest();
                req.Nick = user.Nick;
                req.Fields = "user_nick,topics,user_id,is_valid,created,modified,group_name";
                TmcUserGetResponse rsp = client.Execute(req);
                if (rsp.IsError)
                {
                    Console.WriteLine(rsp.Body);
                    break;
                }
                else
                {
                    user.TopUser = rsp.TmcUser;
                    if (rsp.TmcUser == null)
                    {
                        bool result = TmcUserPermit(user);
                        ReTry--;
                        if (ReTry > 0 && result)
                        {
                            continue;
                        }
                    }
                    else
                    {

                        Console.WriteLine(user.Nick + ",已经开通消息服务");
                    }
                }
                break;
            } while (true);
        }
        /// <summary>
        /// The permit call is the only one here signed with the shop's session key. Its success
        /// value lets CheckTopUser decide whether a retry is worth making.
        /// </summary>
        private bool TmcUserPermit(TmcSessionInfo user)
        {
            ITopClient client = new DefaultTopClient(user.APIUrl, user.Appkey, user.AppSecret);
            TmcUserPermitRequest req = new TmcUserPermitRequest();
            TmcUserPermitResponse response = client.Execute(req, user.SessionKey);
            if (response.IsSuccess)
            {
                Console.WriteLine(user.Nick + "开通消息服务成功!");
            }
            else
            {
                Console.WriteLine(user.Nick + "开通消息服务出错！" + response.Body);
            }
            return response.IsSuccess;
        }
        /// <summary>
        /// For each distinct company code, every session of that company asks to delete the group
        /// named after the code, each with its own app credentials. Failures are logged and the
        /// loop continues.
        /// </summary>
        private void DeleteGroup(List<TmcSessionInfo> user)
        {
            var Organize = from m in user
                           group m by m.CompanyCode into x1
                           select x1.Key;
            Organize = Organize.Distinct();
            foreach (var one in Organize)
            {
                foreach (var d in (from e in user
                                   where e.CompanyCode == one
                                   select e))
                {
                    ITopClient client = new DefaultTopClient(d.APIUrl, d.Appkey, d.AppSecret);
                    TmcGroupDeleteRequest req = new TmcGroupDeleteRequest();
                    req.GroupName = one;
                    TmcGroupDeleteResponse response = client.Execute(req);
                    if (response.IsSuccess)
                    {
                        continue;
                    }
                    else
                    {
                        Console.WriteLine(response.Body);
                    }
                }
            }
        }
        private void TmcGroup(List<TmcSessionInfo> user)
        {
            // The delete runs before the group query below, so group membership is rebuilt from
            // the current session list.
            DeleteGroup(user);
            List<TmcGroup> SelfTmc = new List<TmcGroup>();
            // Sessions are grouped by app key. Each app queries in a single request all groups
            // named after its companies' codes, joined with commas.
            var Apps = from m in user
                       group m by new { m.Appkey } into x1
                       select x1;
            foreach (var app in Apps)
            {
                // An exception for one app is logged and the loop moves on to the next app. Any
                // groups already gathered stay in SelfTmc.
                try
                {
                    string strgs = string.Join(",", (from c in app select c.CompanyCode).Distinct().ToArray());
                    TmcSessionInfo o = app.FirstOrDefault();
                    ITopClient client = new DefaultTopClient(o.APIUrl, o.Appkey, o.AppSecret);
                    int SearchIndex = 1;
                    int PageSize = 20;
                    do
                    {
                        TmcGroupsGetRequest req = new TmcGroupsGetRequest();
                        req.PageNo = SearchIndex;
                        req.PageSize = PageSize;
                        req.GroupNames = strgs;
                        TmcGroupsGetResponse response = client.Execute(req);
                        if (response.IsError)
                        {
                            Console.WriteLine(response.Body);
                            break;
                        }
                        SelfTmc.AddRange(response.Groups);
                        // For example, 45 results at 20 per page give ceiling(2.25) = 3 pages,
                        // fetched as pages 1 to 3. With 0 results the page count is 0, so the loop
                        // stops after the first page.
                        var PageCount = (int)Math.Ceiling((((float)response.TotalResults) / ((float)PageSize)));
                        if (SearchIndex < PageCount)
                        {
                            SearchIndex++;
                        }
                        else
                        {
                            break;
                        }
                    } while (true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            // A session is added to its company's group only if no fetched group with that name
            // lists its nick. The groups from every app are checked together.
            foreach (var Session in user)
            {
                var joined = from c in SelfTmc
                             where c.Name == Session.CompanyCode && c.Users != null && c.Users.Where(f => f == Session.Nick).Count() > 0
                             select c;
                if (joined.Count() == 0)
                {
                    ITopClient client = new DefaultTopClient(Session.APIUrl, Session.Appkey, Session.AppSecret);
                    TmcGroupAddRequest addReq = new TmcGroupAddRequest();
                    addReq.GroupName = Session.CompanyCode;
                    addReq.Nicks = Session.Nick;
                    TmcGroupAddResponse addRsp = client.Execute(addReq);
                    if (addRsp.IsError)
                    {
                        Console.WriteLine(addRsp.Body);
                    }
                    else
                    {
                        Console.WriteLine("组添加成功：" + Session.Nick);
                    }
                }
            }
        }
        public override void Stop()
        {
            // The commit thread is aborted and the connected TmcClients are closed.
            MuilMsg.Abort();
            MuilMsg = null;
            foreach (TmcClient tc in Current) tc.Close();
        }
        public override void Start(ref DataCenterPara IsRund)
        {
            // The flag must be stored before the threads start, because MuilMsgMethod reads
            // _IsRund as soon as it runs.
            this._IsRund = IsRund;
            MuilMsg.Start();
            RundConnection.Start();

        }
        private void UpdateConnect(List<TmcSessionInfo> user)
        {
            // The loop runs over a copy, so failing sessions can be removed from the caller's list
            // while it iterates. A seller query that fails with the session key drops that shop.
            foreach (var one in user.ToArray())
            {
                ITopClient client = new DefaultTopClient(one.APIUrl, one.Appkey, one.AppSecret);
                UserSellerGetRequest req = new UserSellerGetRequest();
                req.Fields = "nick,user_id";
                UserSellerGetResponse response = client.Execute(req, one.SessionKey);
                if (response.IsError)
                {
                    user.Remove(one);
                }
            }
            foreach (var one in user)
            {
                CheckTopUser(one);
            }
            // This builds a new list, so only sessions with a TMC user go on to grouping, to
            // AllUsers and to client creation.
            user = user.Where(c => c.TopUser != null).ToList();
            TmcGroup(user);
            // AllUsers is cleared and refilled under its lock, so the push handler and CommitData
            // never see a half-built list.
            lock (AllUsers)
            {
                AllUsers.Clear();
                AllUsers.AddRange(user);
            }
            // Only one TmcClient is opened per distinct app key and secret pair, shared by all the
            // shops on that app.
            var Tgroup = from c in user
                         group c by new { c.Appkey, c.AppSecret } into x1
                         select x1;
            foreach (var one in Tgroup)
            {
                TmcClient tc = new TmcClient(one.Key.Appkey, one.Key.AppSecret, "default");
                tc.OnMessage += (s, e) =>
                {
                    try
                    {
                        // Lock order here is Messages then AllUsers; CommitData never holds both at
                        // once, so the two paths cannot deadlock on each other.
                        lock (Messages)
                        {
                            lock (AllUsers)
                            {
                                // A message is kept only if its nick belongs to a session now in
                                // AllUsers. Any other message is failed.
                                var us = AllUsers.Where(u => u.Nick == e.Message.UserNick);
                                if (us.Count() > 0)
                                {
                                    Messages.Enqueue(e);
                                    Console.WriteLine(e.Message.Content);
                                    Console.WriteLine(e.Message.Topic);
                                    // The confirm happens as soon as the message is queued, before
                                    // any repository commit.
                                    e.Confirm();
                                }
                                else
                                {
                                    e.Fail();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.StackTrace);
                        e.Fail();
                    }
                };
                // The client is tracked only after Connect returns, so a client whose Connect
                // throws is not added to Current.
                tc.Connect(ServiceUrl);
                Current.Add(tc);
            }

        }
        /// <summary>
        /// Database info and static sessions are refreshed first. Then the shop sessions with
        /// online type description 0 or 5, allowed and check state 1, are read together with their
        /// company code.
        /// </summary>
        private void UpdateRow()
        {

            Service1.UpdateDbInfo(false);
            AbsAPI.UpdateSessionsStatic();
            System.Data.DataTable dt = FacPUB.Wordbook.ExecutQuery(@"SELECT s.*,shop.OnlineType,shop.CheckState,shop.AllowUsed,c.CompanyCode FROM dbo.BC_Bas_Session s
                                             INNER JOIN dbo.Bas_Shop shop ON  shop.CompanyID = s.CompanyID AND shop.ShopID = s.ShopID
											 INNER JOIN dbo.Bas_Company c ON c.CompanyID = s.CompanyID 
                                             WHERE s.OnLineTypeDesc in ('0','5') and  shop.AllowUsed = '1'
                AND shop.CheckState = 1
                                             ");
            // With no matching rows the method logs and returns, so no message clients are ever
            // connected.
            if (dt == null || dt.Rows.Count == 0)
            {
                Loger.WriteQueueLog("没有可用于同步库存的店铺！");
                return;
            }
            List<TmcSessionInfo> list = new List<TmcSessionInfo>();
            foreach (System.Data.DataRow row in dt.Rows)
            {
                // A DBNull in AllowUsed or CheckState becomes false, and that session is then
                // removed by the filter below.
                TmcSessionInfo info = new TmcSessionInfo
                {
                    CompanyID = row["companyid"].ToString(),
                    ShopID = row["shopid"].ToString(),
                    Appkey = row["Appkey"].ToString(),
                    AppSecret = row["AppSecret"].ToString(),
                    APIUrl = row["APIUrl"].ToString(),
                    Nick = row["Nick"].ToString(),
                    OnLineType = Convert.ToInt32(row["OnLineType"]),
                    OnLineTypeDesc = row["OnLineType"].ToString(),
                    SessionKey = row["SessionKey"].ToString(),
                    ShopType = row["ShopType"].ToString(),
                    EtsCustomerCode = row["EtsCustomerCode"].ToString(),
                    AllowUsed = ((row["AllowUsed"] != DBNull.Value) && Convert.ToBoolean(row["AllowUsed"])),
                    CheckState = ((row["CheckState"] != DBNull.Value) && Convert.ToBoolean(row["CheckState"])),
                    CompanyCode = row["CompanyCode"].ToString()
                };

                list.Add(info);
            }
            // Only sessions that are both checked and allowed are passed on, which repeats the SQL
            // conditions in code.
            List<TmcSessionInfo> user = list.Where(e => (e.CheckState && e.AllowUsed)).ToList();
            UpdateConnect(user);
        }
        /// <summary>
        /// The method polls every 500 ms until IsDbaActive returns false and then loads and
        /// connects exactly once. Any exception is written to the console and the logs, and the
        /// thread then ends.
        /// </summary>
        public override void Rund()
        {
            try
            {
                base.LastModify = DateTime.Now;
                while (true)
                {
                    if (!IsDbaActive())
                    {
                        break;
                    }
                    Thread.Sleep(500);
                }
                UpdateRow();
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
                Console.WriteLine(exception.StackTrace);
                Loger.WriteLog(exception);
                Loger.WriteQueueLog(exception.Message);
            }
        }
    }
}
