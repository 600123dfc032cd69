using System;
using System.Security.Cryptography;
using System.Text;

namespace PMS105CL.Provider.Nodes
{
    /// <summary>
    /// A licence request, or an approved licence. As a string it is the Base64 of its JSON, which
    /// holds no ':' and no whitespace. A licence approves a request when its auth is the signature
    /// of the request's identity keyed with BizObject.secureToken, the identities agree and now lies
    /// within its dates.
    /// </summary>
    public class ActivationNode : BizObject
    {
        public string productOwner;
        public string ownerCompany;
        public string productName;
        public string productIdentity;
        public string productVersion;
        public string customerName;
        public int licenseNoOfYears;
        /// <summary>
        /// Unix seconds.
        /// </summary>
        public long licenseStartDate;
        /// <summary>
        /// Unix seconds.
        /// </summary>
        public long licenseEndDate;
        public string addOns;
        public string c;
        public string cpu;
        public string bios;
        public string auth;

        public ActivationNode()
        {
        }

        /// <summary>
        /// An empty or malformed licence gives a node that approves nothing.
        /// </summary>
        public ActivationNode(string licence)
        {
            Serialize(licence);
        }

        public string LicenseRequest
        {
            get { return this.JsonStringfy(); }
        }

        /// <summary>
        /// Reads a string made by LicenseRequest into this node, which then gives that same string;
        /// a malformed one changes nothing.
        /// </summary>
        public void Serialize(string licence)
        {
            ActivationNode n;
            try
            {
                if (string.IsNullOrEmpty(licence))
                    return;
                n = licence.Trim().ToNode<ActivationNode>();
            }
            catch (Exception)
            {
                return;
            }
            if (n == null)
                return;

            id = n.id;
            creation_date = n.creation_date;
            modification_date = n.modification_date;
            insert_date = n.insert_date;
            created_by = n.created_by;
            modified_by = n.modified_by;
            productOwner = n.productOwner;
            ownerCompany = n.ownerCompany;
            productName = n.productName;
            productIdentity = n.productIdentity;
            productVersion = n.productVersion;
            customerName = n.customerName;
            licenseNoOfYears = n.licenseNoOfYears;
            licenseStartDate = n.licenseStartDate;
            licenseEndDate = n.licenseEndDate;
            addOns = n.addOns;
            c = n.c;
            cpu = n.cpu;
            bios = n.bios;
            auth = n.auth;
            // A node read back is unmodified (as Factory writes a request), so a stored request
            // reads back as the same string.
            _modified = false;
        }

        public bool IsOutDated
        {
            get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds() > licenseEndDate; }
        }

        public bool IsApprovedWith(ActivationNode request)
        {
            if (request == null || string.IsNullOrEmpty(auth) || auth == "wait")
                return false;
            if (productIdentity != request.productIdentity || productName != request.productName
                || c != request.c || cpu != request.cpu || bios != request.bios)
                return false;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (now < licenseStartDate || now > licenseEndDate)
                return false;

            string identity = request.productIdentity + "\n" + request.productName + "\n" + request.c + "\n" + request.cpu + "\n" + request.bios;
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(BizObject.secureToken)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(identity));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return string.Equals(auth, sb.ToString(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
