/*
 * Builds and parses messages made of five newline-terminated fields in this order: session_id,
 * command, authtoken, request, response. Null or empty fields are written as "@" and read back as
 * empty. Reply hands a request and its response to the registered callbacks on the thread pool.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PMS105CL
{
    /// <summary>
    /// Client protocol of newline-separated fields.
    /// </summary>
    public class PMSProtocol
    {
        public string session_id;
        public string command = "";
        public string authtoken = "";
        public string request = "";
        public string response = "";
        public static string PERMINANTE_SESSION_OF_AGENT = "agent";

        public PMSProtocolEvent form_method;
        public PMSProtocolEvent dial_method;

        public PMSProtocol()
        {
        }

        public PMSProtocol(string session_id)
        {
            this.session_id = session_id;
        }

        public string Message
        {
            // With session_id "agent", command "ping" and the rest empty, this gives
            // "agent\nping\n@\n@\n@\n".
            get { return this.pack(session_id) + "\n" + this.pack(command) + "\n" + this.pack(authtoken) + "\n" + this.pack(request) + "\n" + this.pack(response) + "\n"; }
        }

        private string pack(string value)
        {
            return String.IsNullOrEmpty(value) ? "@" : value;
        }

        private string unpack(string value)
        {
            return value.Equals("@") ? "" : value;
        }

        public static PMSProtocol Analyze(string message)
        {
            PMSProtocol protocol = new PMSProtocol();
            // The pattern matches only non-empty lines, so an empty line would shift later fields
            // up a slot, which is why pack never writes an empty field. Lines after the fifth are
            // ignored, and fields without a line keep their defaults.
            Regex reader = new Regex(@"([^\n]+)");
            Match match = reader.Match(message);
            int i = 0;
            while (match != null && match.Success)
            {
                switch (i)
                {
                    case 0:
                        protocol.session_id = protocol.unpack(match.Groups[1].Value);
                        break;
                    case 1:
                        protocol.command = protocol.unpack(match.Groups[1].Value);
                        break;
                    case 2:
                        protocol.authtoken = protocol.unpack(match.Groups[1].Value);
                        break;
                    case 3:
                        protocol.request = protocol.unpack(match.Groups[1].Value);
                        break;
                    case 4:
                        protocol.response = protocol.unpack(match.Groups[1].Value);
                        break;
                    default:
                        break;
                }
                match = match.NextMatch();
                ++i;
            }
            return protocol;
        }

        /// <summary>
        /// رسالة الاستجابة
        /// </summary>
        /// <param name="req">الطلب العائد عليه الرد</param>
        /// <param name="res">الاستجابة</param>
        public void Reply(PMSProtocol req, PMSProtocol res)
        {
            // dial_method runs before form_method; an exception is logged, and if it comes from
            // dial_method, form_method is skipped.
            Task.Run(() =>
            {
                try
                {
                    this.dial_method?.Invoke(req, res);
                    this.form_method?.Invoke(req, res);
                }
                catch (Exception error)
                {
                    SimpleLog.Log(error);
                }
            });
        }
    }
}
