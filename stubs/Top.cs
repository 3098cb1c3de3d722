// 替身：淘宝开放平台 Top SDK 与消息服务（TMC）客户端，只含本项目调用的成员。
// 平台由 erp.sql 的 Platform_* 表代替：卖家与其会话（Platform_Seller）、开通消息服务的卖家（Platform_TmcUser）、
// 消息分组（Platform_TmcGroup）与排队的消息（Platform_TmcMessage）；请求在本进程内按这些表作答。
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using FacPUB;

namespace Top.Api
{
    public abstract class TopResponse
    {
        public bool IsError { get; set; }
        public string Body { get; set; }
    }

    public interface ITopRequest<T> where T : TopResponse
    {
        /// <summary>
        /// 按平台状态作答；session 为卖家的会话。
        /// </summary>
        T Answer(string appKey, string session);
    }

    public interface ITopClient
    {
        T Execute<T>(ITopRequest<T> request) where T : TopResponse;
        T Execute<T>(ITopRequest<T> request, string session) where T : TopResponse;
    }

    public class DefaultTopClient : ITopClient
    {
        private readonly string appKey;

        /// <summary>
        /// serverUrl and appSecret are ignored in this stub, unlike the Top SDK client, which sends
        /// signed HTTP requests to serverUrl. Here each request computes its own answer from the
        /// Platform_* tables.
        /// </summary>
        public DefaultTopClient(string serverUrl, string appKey, string appSecret)
        {
            this.appKey = appKey;
        }

        public T Execute<T>(ITopRequest<T> request) where T : TopResponse
        {
            return Execute(request, null);
        }

        public T Execute<T>(ITopRequest<T> request, string session) where T : TopResponse
        {
            return request.Answer(appKey, session);
        }

        /// <summary>
        /// 会话对应的卖家；空白或不认识的会话为 null。
        /// </summary>
        internal static string SellerOf(string session)
        {
            if (string.IsNullOrWhiteSpace(session)) return null;
            var dt = Wordbook.Query("SELECT Nick FROM Platform_Seller WHERE SessionKey = @p0", session);
            return dt.Rows.Count == 0 ? null : dt.Rows[0]["Nick"].ToString();
        }
    }
}

namespace Top.Api.Domain
{
    public class TmcUser
    {
        public string UserNick { get; set; }
    }

    public class TmcGroup
    {
        public string Name { get; set; }
        public List<string> Users { get; set; }
    }
}

namespace Top.Api.Response
{
    using Top.Api.Domain;

    public class TmcUserGetResponse : TopResponse { public TmcUser TmcUser { get; set; } }
    public class TmcUserPermitResponse : TopResponse { public bool IsSuccess { get; set; } }
    public class TmcGroupDeleteResponse : TopResponse { public bool IsSuccess { get; set; } }
    public class TmcGroupsGetResponse : TopResponse
    {
        public List<TmcGroup> Groups { get; set; }
        public long TotalResults { get; set; }
    }
    public class TmcGroupAddResponse : TopResponse { }
    public class UserSellerGetResponse : TopResponse { }
}

namespace Top.Api.Request
{
    using Top.Api.Domain;
    using Top.Api.Response;

    /// <summary>
    /// 卖家在本应用开通了消息服务时返回 TmcUser，否则为 null。
    /// </summary>
    public class TmcUserGetRequest : ITopRequest<TmcUserGetResponse>
    {
        public string Nick { get; set; }
        public string Fields { get; set; }

        public TmcUserGetResponse Answer(string appKey, string session)
        {
            bool permitted = Wordbook.Query("SELECT 1 FROM Platform_TmcUser WHERE AppKey = @p0 AND Nick = @p1", appKey, Nick).Rows.Count > 0;
            return new TmcUserGetResponse { TmcUser = permitted ? new TmcUser { UserNick = Nick } : null, Body = permitted ? Nick : "" };
        }
    }

    /// <summary>
    /// 为会话的卖家开通本应用的消息服务；会话无效时失败。
    /// </summary>
    public class TmcUserPermitRequest : ITopRequest<TmcUserPermitResponse>
    {
        public TmcUserPermitResponse Answer(string appKey, string session)
        {
            string nick = DefaultTopClient.SellerOf(session);
            if (nick == null) return new TmcUserPermitResponse { IsError = true, Body = "invalid session" };
            Wordbook.Query("INSERT INTO Platform_TmcUser (AppKey, Nick) SELECT @p0, @p1 WHERE NOT EXISTS (SELECT 1 FROM Platform_TmcUser WHERE AppKey = @p0 AND Nick = @p1)", appKey, nick);
            return new TmcUserPermitResponse { IsSuccess = true, Body = nick };
        }
    }

    public class TmcGroupDeleteRequest : ITopRequest<TmcGroupDeleteResponse>
    {
        public string GroupName { get; set; }

        public TmcGroupDeleteResponse Answer(string appKey, string session)
        {
            bool found = Wordbook.Query("SELECT 1 FROM Platform_TmcGroup WHERE AppKey = @p0 AND GroupName = @p1", appKey, GroupName).Rows.Count > 0;
            Wordbook.Query("DELETE FROM Platform_TmcGroup WHERE AppKey = @p0 AND GroupName = @p1", appKey, GroupName);
            return new TmcGroupDeleteResponse { IsSuccess = found, IsError = !found, Body = found ? GroupName : "group not found: " + GroupName };
        }
    }

    /// <summary>
    /// 本应用的分组（GroupNames 逗号分隔，空为全部）及其用户，分页。
    /// </summary>
    public class TmcGroupsGetRequest : ITopRequest<TmcGroupsGetResponse>
    {
        public long? PageNo { get; set; }
        public long? PageSize { get; set; }
        public string GroupNames { get; set; }

        public TmcGroupsGetResponse Answer(string appKey, string session)
        {
            var groups = Wordbook.Query("SELECT GroupName, Nick FROM Platform_TmcGroup WHERE AppKey = @p0 AND (@p1 = '' OR FIND_IN_SET(GroupName, @p1) > 0) ORDER BY GroupName, Nick",
                    appKey, GroupNames ?? string.Empty).Rows.Cast<DataRow>()
                .GroupBy(r => r["GroupName"].ToString())
                .Select(g => new TmcGroup { Name = g.Key, Users = g.Select(r => r["Nick"].ToString()).ToList() }).ToList();
            long size = PageSize ?? 40, page = PageNo ?? 1;
            return new TmcGroupsGetResponse { Groups = groups.Skip((int)((page - 1) * size)).Take((int)size).ToList(), TotalResults = groups.Count };
        }
    }

    public class TmcGroupAddRequest : ITopRequest<TmcGroupAddResponse>
    {
        public string GroupName { get; set; }
        public string Nicks { get; set; }

        public TmcGroupAddResponse Answer(string appKey, string session)
        {
            foreach (var nick in (Nicks ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                Wordbook.Query("INSERT INTO Platform_TmcGroup (AppKey, GroupName, Nick) VALUES (@p0, @p1, @p2)", appKey, GroupName, nick);
            return new TmcGroupAddResponse { Body = GroupName };
        }
    }

    /// <summary>
    /// 会话的卖家；空白或无效的会话为错误。
    /// </summary>
    public class UserSellerGetRequest : ITopRequest<UserSellerGetResponse>
    {
        public string Fields { get; set; }

        public UserSellerGetResponse Answer(string appKey, string session)
        {
            string nick = DefaultTopClient.SellerOf(session);
            return new UserSellerGetResponse { IsError = nick == null, Body = nick ?? "invalid session" };
        }
    }
}

namespace Top.Tmc
{
    public class Message
    {
        public string UserNick { get; set; }
        public string Topic { get; set; }
        public string Content { get; set; }
    }

    public class MessageArgs : EventArgs
    {
        internal int ID;
        public Message Message { get; set; }
        public void Confirm() { Mark("confirmed"); }
        public void Fail() { Mark("failed"); }

        private void Mark(string status)
        {
            Wordbook.Query("UPDATE Platform_TmcMessage SET Status = @p0 WHERE ID = @p1", status, ID);
        }
    }

    /// <summary>
    /// 消息服务客户端：Connect 后在后台线程里把本应用排队的消息逐条交给 OnMessage，Close 后停止。
    /// </summary>
    public class TmcClient
    {
        private readonly string appKey;
        private volatile bool closed;

        public TmcClient(string appKey, string appSecret, string groupName)
        {
            this.appKey = appKey;
        }

        public event EventHandler<MessageArgs> OnMessage;

        /// <summary>
        /// url is ignored in this stub. Where the Top SDK client connects to the message service at
        /// that address, this one starts a background thread that polls Platform_TmcMessage once a
        /// second.
        /// </summary>
        public void Connect(string url)
        {
            var thread = new Thread(Deliver);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Close()
        {
            closed = true;
        }

        private void Deliver()
        {
            while (!closed)
            {
                try
                {
                    foreach (DataRow r in Wordbook.Query("SELECT ID, UserNick, Topic, Content FROM Platform_TmcMessage WHERE AppKey = @p0 AND Status = 'queued' ORDER BY ID", appKey).Rows)
                    {
                        Wordbook.Query("UPDATE Platform_TmcMessage SET Status = 'delivered' WHERE ID = @p0", r["ID"]);
                        var handler = OnMessage;
                        if (handler != null)
                            handler(this, new MessageArgs
                            {
                                ID = Convert.ToInt32(r["ID"]),
                                Message = new Message { UserNick = r["UserNick"].ToString(), Topic = r["Topic"].ToString(), Content = r["Content"].ToString() }
                            });
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                Thread.Sleep(1000);
            }
        }
    }
}
