// 替身：淘宝开放平台 Top SDK 与消息服务（TMC）客户端，只含本项目调用的成员。
using System;
using System.Collections.Generic;

namespace Top.Api
{
    public abstract class TopResponse
    {
        public bool IsError { get; set; }
        public string Body { get; set; }
    }

    public interface ITopRequest<T> where T : TopResponse
    {
    }

    public interface ITopClient
    {
        T Execute<T>(ITopRequest<T> request) where T : TopResponse;
        T Execute<T>(ITopRequest<T> request, string session) where T : TopResponse;
    }

    public class DefaultTopClient : ITopClient
    {
        public DefaultTopClient(string serverUrl, string appKey, string appSecret)
        {
        }

        public T Execute<T>(ITopRequest<T> request) where T : TopResponse
        {
            return Execute(request, null);
        }

        public T Execute<T>(ITopRequest<T> request, string session) where T : TopResponse
        {
            throw new NotSupportedException("淘宝开放平台不可用");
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
    using Top.Api.Response;

    public class TmcUserGetRequest : ITopRequest<TmcUserGetResponse>
    {
        public string Nick { get; set; }
        public string Fields { get; set; }
    }
    public class TmcUserPermitRequest : ITopRequest<TmcUserPermitResponse> { }
    public class TmcGroupDeleteRequest : ITopRequest<TmcGroupDeleteResponse> { public string GroupName { get; set; } }
    public class TmcGroupsGetRequest : ITopRequest<TmcGroupsGetResponse>
    {
        public long? PageNo { get; set; }
        public long? PageSize { get; set; }
        public string GroupNames { get; set; }
    }
    public class TmcGroupAddRequest : ITopRequest<TmcGroupAddResponse>
    {
        public string GroupName { get; set; }
        public string Nicks { get; set; }
    }
    public class UserSellerGetRequest : ITopRequest<UserSellerGetResponse> { public string Fields { get; set; } }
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
        public Message Message { get; set; }
        public void Confirm() { throw new NotSupportedException("淘宝消息服务不可用"); }
        public void Fail() { throw new NotSupportedException("淘宝消息服务不可用"); }
    }

    public class TmcClient
    {
        public TmcClient(string appKey, string appSecret, string groupName)
        {
        }

        public event EventHandler<MessageArgs> OnMessage;

        public void Connect(string url)
        {
            throw new NotSupportedException("淘宝消息服务不可用");
        }
    }
}
