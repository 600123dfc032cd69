/*
 * Runs a separate WebSocket endpoint that only pushes log text to connected clients; incoming
 * messages are ignored. Start and Stop manage one static server, and the first session to open
 * stores the shared session manager that Broadcast sends through. Messages whose broadcast throws
 * are queued in postbondMsg and resent before the next broadcast or when the next client connects.
 */
using PMS105CL;
using System;
using System.Collections.Generic;
using System.Configuration;
using WebSocketSharp;
using WebSocketSharp.Server;
using X509 = System.Security.Cryptography.X509Certificates;

namespace PMS105Agent.SVC_CODE
{
    public class WSSessionLog : WebSocketBehavior
    {
        public static int port = 0;
        public static string svcPath = "/pmslog";
        /// <summary>
        /// Stays null until a client connects, and until then Broadcast neither sends nor queues
        /// anything.
        /// </summary>
        public static WebSocketSessionManager SessionsProxy = null;
        public static List<string> postbondMsg = new List<string>();

        public static WebSocketServer server = null;
        public WSSessionLog()
        {
        }

        internal static void Start(bool withSSL = false)
        {
            // Stopping first keeps a restart from leaving the previous server bound to the port.
            Stop();

            // int.Parse throws if PMS_LOG_Port is missing or not numeric, and Start then fails
            // before any server starts.
            port = int.Parse(ConfigurationManager.AppSettings["PMS_LOG_Port"]);
            svcPath = ConfigurationManager.AppSettings["PMS_LOG_SVC_PATH"];

            if (!withSSL)
            {
                server = new WebSocketServer(port);
                server.AddWebSocketService<WSSessionLog>(svcPath);
            }
            else
            {
                server = new WebSocketServer(port, true);
                server.SslConfiguration.ServerCertificate = new X509::X509Certificate2("/path/to/cert.pfx", "password for cert.pfx");
                server.AddWebSocketService<WSSessionLog>(svcPath);
            }
            server.Start();
        }
        internal static void Stop()
        {
            if (server != null)
            {
                server.Stop();
                server = null;
            }

        }

        protected override void OnOpen()
        {
            // Sessions is the same manager for every connection on this service, so storing it
            // from any session lets static code broadcast to all of them.
            WSSessionLog.SessionsProxy = Sessions;
            BroadcastPostbonded();
        }

        public static void BroadcastPostbonded()
        {
            try
            {
                lock (postbondMsg)
                {
                    foreach (var pstMsg in postbondMsg)
                    {
                        if (SessionsProxy != null)
                            SessionsProxy.Broadcast(pstMsg);
                    }
                    // The queue is cleared only when the loop finishes; an exception skips the
                    // clear, so the queued messages stay for the next attempt.
                    postbondMsg.Clear();
                }
            }
            catch
            {

            }
        }
        public static void Broadcast(string msg)
        {
            try
            {
                // Queued messages are sent first so that log text reaches clients in the order it
                // was produced.
                BroadcastPostbonded();
                if (SessionsProxy != null)
                {
                    SessionsProxy.Broadcast(msg);
                }
            }
            catch (Exception exc)
            {
                SimpleLog.Log(exc);
                // The lock matters because Broadcast can be called from several threads while
                // BroadcastPostbonded is walking the list.
                lock (postbondMsg) postbondMsg.Add(msg);
            }
        }
        protected override void OnMessage(MessageEventArgs e)
        {
        }

        protected override void OnError(ErrorEventArgs e)
        {
            base.OnError(e);
        }
        protected override void OnClose(CloseEventArgs e)
        {
            base.OnClose(e);
        }
    }
}
