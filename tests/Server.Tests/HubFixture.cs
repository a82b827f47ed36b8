using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CRIMS;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Microsoft.Owin.Hosting;
using RalleLor.CRIMS.Server;
using Xunit;

namespace RalleLor.CRIMS.Server.Tests
{
    [CollectionDefinition("hub")]
    public class HubCollection : ICollectionFixture<HubFixture>
    {
    }

    /// <summary>
    /// Starts the SLA monitor and the hub as WService.OnStart does, on a free port, over a clean database
    /// whose lanes are the SLA tests' own.
    /// </summary>
    public class HubFixture : IDisposable
    {
        public readonly string Url;
        private readonly IDisposable server;

        public HubFixture()
        {
            Helper.GetDataTableByQuery("delete from laneincidents; delete from lanehardwaredowntime; delete from slahardwaredowntime; delete from tolllanes;" +
                " insert into tolllanes values (52), (53); update slasettings set UpdateDowntimeEvery = 0;");
            HardwareDowntime.StartSLA();

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = WebApp.Start<Startup>("http://+:" + port + "/");
            Url = "http://localhost:" + port + "/crims";
        }

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// Polls the query until it finds a row, for at most the given seconds.
        /// </summary>
        public static bool HasRows(string query, int seconds = 10)
        {
            return Eventually(() => Helper.GetDataTableByQuery(query).Rows.Count > 0, seconds);
        }

        public static bool Eventually(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    /// <summary>
    /// A lane or CRIMS desktop as they connect: the .NET client over long polling, recording what the hub
    /// sends it.
    /// </summary>
    public class TestClient : IDisposable
    {
        private readonly HubConnection connection;
        private readonly IHubProxy hub;
        private readonly List<string> received = new List<string>();

        public TestClient(string url)
        {
            connection = new HubConnection(url, false);
            hub = connection.CreateHubProxy("Hub");
            hub.On<Client>("ParticipantLogin", c => Add("ParticipantLogin " + c.Name + " " + c.ID));
            hub.On<string>("ParticipantLogout", name => Add("ParticipantLogout " + name));
            hub.On<string>("ParticipantDisconnection", name => Add("ParticipantDisconnection " + name));
            hub.On<string, string, int>("UnicastTextMessage", (sender, message, type) => Add(sender + " " + message + " " + type));
            connection.Start(new LongPollingTransport()).Wait();
        }

        public string Id
        {
            get { return connection.ConnectionId; }
        }

        public List<string> Received
        {
            get { lock (received) return received.ToList(); }
        }

        public T Call<T>(string method, params object[] args)
        {
            return hub.Invoke<T>(method, args).Result;
        }

        public void Call(string method, params object[] args)
        {
            hub.Invoke(method, args).Wait();
        }

        public bool Got(string message)
        {
            return HubFixture.Eventually(() => Received.Contains(message));
        }

        public void Dispose()
        {
            connection.Stop();
        }

        private void Add(string message)
        {
            lock (received) received.Add(message);
        }
    }
}
