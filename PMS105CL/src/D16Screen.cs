/*
 * Drives one shared screen device. Start builds a single D16Screen from the static config, opens
 * its communicator at the configured IP and UDP port, and requests the screen info asynchronously.
 * Until that callback stores the info, Display only logs that the screen is not ready. Stop stops
 * the communicator and drops the instance, so the next Start builds a fresh one.
 */
using System;
using System.Management;
using System.Net.Sockets;
using System.Windows.Forms;
using WebSocketSharp;

namespace PMS105CL
{
    public class D16Screen
    {
        /// <summary>
        /// Shared by every call path, including the static Start and Display, so its fields should
        /// be set before Start is called.
        /// </summary>
        public static D16ScreenConfig config = new D16ScreenConfig();

        // Screen Params
        static D16Screen single_screen = null;
        D16Communicator communicator;
        D16ScreenInfo screenInfo;

        public static string addOnName = "D16Screen";
        public const string ENTER = "enter";
        public const string EXIT = "exit";
        public D16Screen()
        {

        }

        public void SaveConfig(D16ScreenConfig config)
        {

        }

        public void Display(string text, int taken)
        {
            if (screenInfo != null)
            {
                if(string.IsNullOrEmpty(text) == true)
                {
                    // With no text given, the template at config.textTmplId from the device's
                    // screen info is used instead.
                    text = screenInfo.ScreenImg.templates[config.textTmplId];
                }
                int real_total = config.total;
                // For example, total 10 and taken 3 give ready 7.
                int ready = config.total - taken;
                // The digit markers become placeholder words first and are only then replaced by
                // numbers. Going straight to numbers could let a later replacement match digits
                // that an earlier one wrote, e.g. a total of 1050 being hit by the "050" pass.
                text = text.Replace("110", "TOTAL").Replace("060", "READY").Replace("050", "TAKEN");
                text = text.Replace("TOTAL", String.Format("{0}", real_total)).Replace("READY", String.Format("{0}", ready)).Replace("TAKEN", String.Format("{0}", taken));

                SimpleLog.Log("ScreenDisplays: " + config.screeID + 
                    " | " + text.Replace("\r", "").Replace("\n", " | "), SimpleLog.Severity.Info, true);
                this.communicator.Display(config.screeID,
                    text, 
                    config.fontId, 
                    config.fontSize, 
                    config.color, 
                    config.align, 
                    config.textTmplId, 
                    config.sepMargin, 
                    config.allMargin, 
                    config.lnWidth);
            }
            else
            {
                SimpleLog.Log("Screen Not Ready To Display.", SimpleLog.Severity.Info, true);
            }
        }

        public void InitScreen(string ip, int port)
        {
            SimpleLog.Log("InitScreen: " + 
                "Communicator(" + ((communicator != null) ? "ready" : "non") + ")" + 
                " Info(" + ((screenInfo != null) ? "ready" : "non") + ")", SimpleLog.Severity.Info, true);
            if (communicator == null)
            {
                communicator = new D16Communicator();
            }
            // Init runs on every call, even when an existing communicator is reused.
            communicator.Init(ip, port);

            if(screenInfo == null)
            {
                // screenInfo stays null until this callback runs, so earlier Display calls only
                // log.
                communicator.GetScreenInfo(config.screeID, (res) =>
                {
                    D16ScreenInfo info = (D16ScreenInfo)res;
                    screenInfo = info;
                    screenInfo.ScreenImg.Who(true, info);
                });
            }
        }

        public static void Start()
        {
            // Repeated Start calls reuse the running instance, so IP or port changes in config
            // apply only after Stop.
            if (single_screen == null)
            {
                SimpleLog.Log("Renew screen", SimpleLog.Severity.Info, true);
                single_screen = new D16Screen();
                single_screen.InitScreen(config.localIP, config.udpPort);
            }
            else
            {
                SimpleLog.Log("Reuse Screen", SimpleLog.Severity.Info, true);
            }
        }

        public static void Stop()
        {
            SimpleLog.Log($"Stop: Screen({single_screen != null}) Device({single_screen?.communicator != null}) Info({single_screen?.screenInfo != null})", SimpleLog.Severity.Info, true);
            if (single_screen != null)
            {
                if (single_screen.communicator != null)
                {
                    single_screen.communicator.Stop();
                }
                // Clearing the reference makes the next Start create a new instance and request
                // the screen info again.
                single_screen = null;
            }
        }

        public static void Display(int taken)
        {
            if (single_screen != null)
            {
                single_screen.Display(config.text, taken);
            }
        }

        public static void OnUpdateScreen(String msg)
        {
            SimpleLog.Log("UpdateScreen: " + msg, SimpleLog.Severity.Info, true);
            // The dispenser's occupied count is passed as the taken value.
            Display(Dispenser.GetOccupiedPlaces());
        }

    }
}
