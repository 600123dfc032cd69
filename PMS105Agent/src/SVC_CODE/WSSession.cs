/*
 * Hosts the agent's WebSocket endpoint. Start reads the port and path from app settings, recreates
 * the server and hooks agent log lines into a broadcast; each session passes incoming text
 * messages to WSSessionCmds. Static state is shared by all sessions: SessionsProxy is captured
 * whenever a client opens and is used for broadcasts. postbondMsg queues messages whose broadcast
 * failed, and they are sent before the next broadcast or when a client connects.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;

using WebSocketSharp;
using WebSocketSharp.Server;

using PMS105CL;
using PMS105CL.Provider;
using PMS105CL.Provider.Nodes;


namespace PMS105Agent.SVC_CODE
{
    public class WSSession : WebSocketBehavior
    {
        /// <summary>
        /// Static fields are shared by every session and by the static Start, Stop and Broadcast
        /// calls.
        /// </summary>
        public static int port = 0;
        public static string svcPath = "/pms";
        public static WebSocketSessionManager SessionsProxy = null;
        public static List<string> postbondMsg = new List<string>();
        public static WebSocketServer server = null;
        /// -----------
        public static bool enableAgentBroadcastLog = true;
        static private void BroadcastLog(string msg) { if (enableAgentBroadcastLog) WSSessionLog.Broadcast($"AGENT | {msg}"); }
        /// ------------
        public static void Start(bool withSSL = false)
        {
            try
            {
                // Stopping first unhooks the log handler and releases the port before a new server
                // binds it.
                Stop();
                port = int.Parse(ConfigurationManager.AppSettings["PMS_Port"]);
                svcPath = ConfigurationManager.AppSettings["PMS_SVC_PATH"];
                if (!withSSL)
                {
                    server = new WebSocketServer(port, false);
                    server.AddWebSocketService<WSSession>(svcPath);
                }
                else
                {
                    server = new WebSocketServer(port, true); // wss
                    server.SslConfiguration.ServerCertificate = new X509Certificate2("/path/to/cert.pfx", "password for cert.pfx");
                    server.AddWebSocketService<WSSession>(svcPath);
                }
                server.Start();
                // Stop removes this handler, so repeated Start calls do not add it twice.
                SimpleLog.BROADCAST_LOG += BroadcastLog;
                SimpleLog.Log($"PMS WS handler started on ({Dispenser.config.serverIP}:{port}).");
            }
            catch(Exception exc)
            {
                SimpleLog.Log(exc);
            }
        }
        public static void Stop()
        {
            try
            {
                SimpleLog.BROADCAST_LOG -= BroadcastLog;
                if (server != null)
                {
                    server.Stop();
                    server = null;
                    SimpleLog.Log("PMS Web-socket stopped at port(" + port + ")." );
                }
            }
            catch (Exception exc)
            {
                SimpleLog.Log(exc);
            }
        }
        protected override void OnOpen()
        {
            SimpleLog.Log("PMS OnOpen.");
            // Each open refreshes the shared session manager and flushes queued messages to all
            // connected clients.
            SessionsProxy = Sessions;
            BroadcastPostbonded();
        }
        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                // Binary frames are ignored.
                if (!e.IsBinary && e.IsText)
                {
                    WSSessionCmds.Process(this, e.Data);
                }
            }
            catch (Exception exc)
            {
                SimpleLog.Log(exc);
                // The exception text goes back only to the client that sent the message.
                Send($"Exception: {exc.Message}");
            }
        }
        public void Confirm(string msg) { Send(msg); }
        protected override void OnError(ErrorEventArgs e)
        {
            SimpleLog.Log("PMS OnError: " + e.Message);
            base.OnError(e);
        }
        protected override void OnClose(CloseEventArgs e)
        {
            SimpleLog.Log("PMS OnClose: " + e.Reason);
            base.OnClose(e);
        }
        public static void BroadcastPostbonded()
        {
            try
            {
                // Locking the list keeps Broadcast's fallback add from changing it during
                // iteration; a throw midway skips Clear, so the list is kept.
                lock (postbondMsg)
                {
                    foreach (string msg in postbondMsg)
                        SessionsProxy.Broadcast(msg);
                    postbondMsg.Clear();
                }
            }
            catch(Exception exc)
            {
                SimpleLog.Log(exc);
            }
        }
        /// <summary>
        /// Flushes the queue first to keep order, then sends. While SessionsProxy is still null
        /// because no client has opened yet, the send throws and the message is queued instead.
        /// </summary>
        public static void Broadcast(string msg)
        {
            try
            {
                BroadcastPostbonded();
                SessionsProxy.Broadcast(msg);
            }
            catch(Exception exc)
            {
                SimpleLog.Log(exc);
                lock (postbondMsg) postbondMsg.Add(msg);
            }
        }
    }
    
}
