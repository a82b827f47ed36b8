// Stand-in for the hub API of the Microsoft.AspNet.SignalR server packages, which cannot be restored here:
// only the members that the CRIMS server calls. Calls on T reach the clients through HubServer.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    public class HubConfiguration
    {
    }

    public class DefaultConfigurationManager
    {
        public int? MaxIncomingWebSocketMessageSize { get; set; }
    }

    public static class GlobalHost
    {
        private static readonly DefaultConfigurationManager configuration = new DefaultConfigurationManager();

        public static DefaultConfigurationManager Configuration
        {
            get { return configuration; }
        }
    }

    internal interface IHub
    {
        void Init(HubServer server, string connectionId, CallerStateBag state);
        Task OnDisconnected(bool stopCalled);
        Task OnReconnected();
    }

    /// <summary>
    /// A new instance serves each call; the caller's state comes with the call and goes back with its answer.
    /// </summary>
    public abstract class Hub<T> : IHub where T : class
    {
        public HubCallerContext Context { get; private set; }
        public HubCallerClients<T> Clients { get; private set; }

        public virtual Task OnDisconnected(bool stopCalled)
        {
            return Task.FromResult(0);
        }

        public virtual Task OnReconnected()
        {
            return Task.FromResult(0);
        }

        void IHub.Init(HubServer server, string connectionId, CallerStateBag state)
        {
            Context = new HubCallerContext(connectionId);
            Clients = new HubCallerClients<T>(server, GetType().Name, connectionId, state);
        }
    }

    public class HubCallerContext
    {
        internal HubCallerContext(string connectionId)
        {
            ConnectionId = connectionId;
        }

        public string ConnectionId { get; private set; }
    }

    public class HubCallerClients<T> where T : class
    {
        private readonly HubServer server;
        private readonly string hub;
        private readonly string caller;

        internal HubCallerClients(HubServer server, string hub, string caller, CallerStateBag state)
        {
            this.server = server;
            this.hub = hub;
            this.caller = caller;
            CallerState = state;
        }

        /// <summary>
        /// What the hub sets here goes back to the caller with the call's result.
        /// </summary>
        public dynamic CallerState { get; private set; }

        public T Others
        {
            get { return ClientProxy.Create<T>(server, hub, id => id != caller); }
        }

        public T Client(string connectionId)
        {
            return ClientProxy.Create<T>(server, hub, id => id == connectionId);
        }
    }

    internal class CallerStateBag : DynamicObject
    {
        public readonly IDictionary<string, object> Values;

        public CallerStateBag(IDictionary<string, object> values)
        {
            Values = values;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            Values.TryGetValue(binder.Name, out result);
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            Values[binder.Name] = value;
            return true;
        }
    }

    /// <summary>
    /// Turns a call on the client interface into a hub message for every connection that fits.
    /// </summary>
    internal class ClientProxy : RealProxy
    {
        private readonly HubServer server;
        private readonly string hub;
        private readonly Func<string, bool> to;

        private ClientProxy(Type type, HubServer server, string hub, Func<string, bool> to) : base(type)
        {
            this.server = server;
            this.hub = hub;
            this.to = to;
        }

        public static T Create<T>(HubServer server, string hub, Func<string, bool> to)
        {
            return (T)new ClientProxy(typeof(T), server, hub, to).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            server.Send(to, new JObject { { "H", hub }, { "M", call.MethodName }, { "A", JArray.FromObject(call.Args) } });
            return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
        }
    }
}
