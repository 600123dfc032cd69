using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace PMS105CL.Provider.Nodes
{
    /// <summary>
    /// A system user. Built from a name and password it signs them; built from a credential it
    /// carries the signature and expiry read from it.
    /// Credential: "name.expiry.signature" where name is the UTF-8 user name in URL-safe Base64
    /// without padding, expiry the Unix seconds it holds until, and signature the HMAC-SHA256 (hex)
    /// of name and password keyed with BizObject.secureToken.
    /// </summary>
    public class UserNode : BizObject
    {
        /// <summary>
        /// A node with no timeout hands out credentials that hold this long.
        /// </summary>
        private const int credentialHours = 12;

        private long _timeout = 0;
        private string _signature = null;
        private bool _fromToken = false;

        public string UserName { get; set; }
        public string Password { get; set; }
        public long Permissions { get; set; }

        public string full_name { get; set; }
        public string national_id { get; set; }
        public string address { get; set; }
        public string mobile { get; set; }

        public bool isActiveClient;

        /// <summary>
        /// The session that sent the credential; it does not travel with the node.
        /// </summary>
        [IgnoreDataMember]
        public object WSSessionHandler;

        public UserNode()
        {
        }

        /// <summary>
        /// timeout: Unix seconds the credential holds until; long.MaxValue never ends, 0 means none.
        /// </summary>
        public UserNode(string name, string password, long timeout)
        {
            UserName = name;
            Password = password;
            _timeout = timeout;
        }

        /// <summary>
        /// Reads a credential, plain or as "authtoken:&lt;credential&gt; &lt;True|False&gt;". A credential
        /// that does not parse gives a node that never verifies.
        /// </summary>
        public UserNode(string authtoken)
        {
            UserName = "";
            _fromToken = true;
            try
            {
                string token = authtoken.Trim();
                if (token.StartsWith("authtoken:"))
                    token = token.Substring("authtoken:".Length);
                token = token.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0];

                string[] parts = token.Split('.');
                if (parts.Length != 3)
                    return;
                _timeout = long.Parse(parts[1]);
                UserName = DecodeName(parts[0]);
                _signature = parts[2];
            }
            catch (Exception)
            {
                UserName = "";
                _timeout = 0;
                _signature = null;
            }
        }

        /// <summary>
        /// The signature of name and password, or the one read from a credential.
        /// </summary>
        private string Signature
        {
            get
            {
                if (_fromToken)
                    return _signature;
                return Sign((UserName ?? "") + "\n" + (Password ?? ""));
            }
        }

        /// <summary>
        /// One word: encoded name, expiry and signature.
        /// </summary>
        public string Credential
        {
            get
            {
                long expiry = _timeout != 0 ? _timeout : DateTimeOffset.UtcNow.AddHours(credentialHours).ToUnixTimeSeconds();
                return EncodeName(UserName ?? "") + "." + expiry + "." + Signature;
            }
        }

        public bool IsTimedout
        {
            get { return _timeout != 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() > _timeout; }
        }

        /// <summary>
        /// Same name and same signature.
        /// </summary>
        public override bool Equals(object obj)
        {
            UserNode other = obj as UserNode;
            if (other == null || UserName != other.UserName)
                return false;
            string a = Signature;
            string b = other.Signature;
            return !string.IsNullOrEmpty(a) && a == b;
        }

        public override int GetHashCode()
        {
            return (UserName ?? "").GetHashCode();
        }

        /// <summary>
        /// A copy for listing, with the password left empty.
        /// </summary>
        public UserNode GetGVVersion()
        {
            UserNode u = new UserNode();
            u.id = id;
            u.creation_date = creation_date;
            u.modification_date = modification_date;
            u.created_by = created_by;
            u.modified_by = modified_by;
            u.UserName = UserName;
            u.Password = "";
            u.Permissions = Permissions;
            u.full_name = full_name;
            u.national_id = national_id;
            u.address = address;
            u.mobile = mobile;
            return u;
        }

        private static string Sign(string text)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(BizObject.secureToken)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static string EncodeName(string name)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(name)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string DecodeName(string text)
        {
            string b64 = text.Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
        }
    }
}
