using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;
using PMS105Agent;
using PMS105Agent.SVC_CODE;
using PMS105CL;
using PMS105CL.Provider;
using PMS105CL.Provider.Nodes;
using WebSocketSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PMS105.Tests
{
    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture> { }

    /// <summary>
    /// A new installation in the test folder, started as InitAgent starts it up to the licence:
    /// Program.Main builds the agent, the database is migrated, the configs are loaded and both
    /// WebSocket channels listen on their App.config ports.
    /// </summary>
    public class AgentFixture
    {
        public AgentFixture()
        {
            foreach (string folder in new[] { Common.agentDBFolderPath, Common.agentScreenFolderPath })
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            File.Delete(Common.agentTariffFilePath);
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            Program.Agent.Server.MigrateDB();
            BizObject.CurrentUser = new UserNode("agent", "", long.MaxValue);
            Configs.Load(true);
            Call(typeof(WSSessionLog), null, "Start", false);
            WSSession.Start(false);
        }

        /// <summary>Calls a member the program itself calls, whatever its access.</summary>
        public static object Call(Type type, object target, string name, params object[] args)
        {
            return type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly).Invoke(target, args);
        }
    }

    /// <summary>
    /// A cashier client speaking PMSProtocol over a real WebSocket.
    /// </summary>
    public class PmsClient : IDisposable
    {
        const string session = "test";
        readonly WebSocket ws;
        readonly List<PMSProtocol> inbox = new List<PMSProtocol>();
        public string Token = "";

        public PmsClient(string path = "/pms", string portKey = "PMS_Port")
        {
            ws = new WebSocket($"ws://127.0.0.1:{ConfigurationManager.AppSettings[portKey]}{path}");
            ws.OnMessage += (s, e) => { lock (inbox) { inbox.Add(PMSProtocol.Analyze(e.Data)); Monitor.PulseAll(inbox); } };
            ws.Connect();
        }

        public static PmsClient LoggedIn(string name = "admin", string password = "admin")
        {
            var client = new PmsClient();
            client.Token = client.Login(name, password).authtoken;
            return client;
        }

        public PMSProtocol Login(string name, string password)
        {
            Post($"login {name} {password}", "", "");
            return Next(p => p.session_id == session && p.command == "login");
        }

        public void Post(string command, string request = "", string token = null)
        {
            var p = new PMSProtocol(session) { command = command, authtoken = token ?? Token, request = request };
            ws.Send(p.Message);
        }

        /// <summary>Sends a command and returns the agent's answer to it.</summary>
        public PMSProtocol Send(string command, string request = "")
        {
            Post(command, request);
            var reply = Next(p => p.session_id == session);
            if (reply.authtoken.Length > 0)
                Token = reply.authtoken;
            return reply;
        }

        /// <summary>Waits for a message that matches, taking it from the inbox; null on time-out.</summary>
        public PMSProtocol Next(Func<PMSProtocol, bool> match, int ms = 5000)
        {
            DateTime until = DateTime.Now.AddMilliseconds(ms);
            lock (inbox)
            {
                while (true)
                {
                    var found = inbox.Find(p => match(p));
                    if (found != null)
                    {
                        inbox.Remove(found);
                        return found;
                    }
                    int left = (int)(until - DateTime.Now).TotalMilliseconds;
                    if (left <= 0 || !Monitor.Wait(inbox, left))
                        if (DateTime.Now >= until)
                            return null;
                }
            }
        }

        /// <summary>Waits for an event the agent sends to active clients.</summary>
        public PMSProtocol Event(string command, int ms = 5000) =>
            Next(p => p.session_id == PMSProtocol.PERMINANTE_SESSION_OF_AGENT && p.command == command, ms);

        public void Dispose() => ws.Close();
    }
}
