using System;

namespace PMS105CL.Provider.Nodes
{
    /// <summary>
    /// A subscriber and the card he holds. access lists the controller ips of the gates he may
    /// pass, separated by commas, semicolons or spaces; empty means every gate.
    /// </summary>
    public class MemberNode : BizObject
    {
        public uint card;
        public string first_name = "";
        public string last_name = "";
        public string national_id = "";
        public string address = "";
        public string tel = "";
        public string mobile = "";
        public string plate = "";
        public string access = "";

        public bool HasAccess(CardNode card)
        {
            if (string.IsNullOrWhiteSpace(access))
                return true;
            foreach (string gate in access.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (gate.Trim() == card.ip)
                    return true;
            }
            return false;
        }

        public MemberNode GetGVVersion()
        {
            return (MemberNode)MemberwiseClone();
        }

        public CsvMemberNode GetCsvMemberVersion()
        {
            CsvMemberNode rec = new CsvMemberNode();
            rec.card = card;
            rec.first_name = first_name;
            rec.last_name = last_name;
            rec.national_id = national_id;
            rec.address = address;
            rec.tel = tel;
            rec.mobile = mobile;
            rec.plate = plate;
            rec.access = access;
            rec.created_at = Common.PMS_To_UTC_UnixTimeSeconds(creation_date);
            rec.modified_at = Common.PMS_To_UTC_UnixTimeSeconds(modification_date);
            rec.username = modified_by ?? "";
            return rec;
        }
    }
}
