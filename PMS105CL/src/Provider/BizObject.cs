/*
 * Base entity holding the identity, audit and content fields shared by stored records, with a
 * dirty flag that most content setters raise. A new object starts with id -1, which IsNew reads as
 * unsaved, and its timestamps are set to UTC at construction. SetCreatedInfo and SetModifiedInfo
 * stamp the audit fields from the static CurrentUser, one user shared by every instance in the
 * process. Static helpers provide a lazily drawn random id_helper tag, Hijri-calendar date strings
 * through the ar-SA culture, and null-tolerant string and int conversions.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using PMS105CL.Provider.Nodes;

namespace PMS105CL.Provider
{
    /// <summary>
    /// IComparable lets collections that sort through the non-generic interface order these objects
    /// by sort_order.
    /// </summary>
    public class BizObject : IComparable
    {
        /// <summary>
        /// -1 marks an unsaved object; the user provider's AddOrUpdate replaces it with the
        /// database row id after an insert.
        /// </summary>
        protected long _id = -1;
        /// <summary>
        /// Both audit timestamps and _InsertDate take the UTC time of construction, so an object
        /// never read from storage still has dates.
        /// </summary>
        protected DateTime _creationDate = DateTime.UtcNow;
        protected DateTime _modificationDate = DateTime.UtcNow;
        protected string _createdBy;
        protected string _modifiedBy;
        protected long _sortOrder;
        protected int _relatedID = -1;
        protected long _leafID;
        protected long _parentID;
        protected long _contentType;
        protected string _title;
        protected string _leafName = "";
        protected string _summary;
        protected string _content;
        /// <summary>
        /// Raised by the setters of id, sort_order, related_id, leaf_id, parent_id, content_type,
        /// title, summary, content, insert_date and Approved. The audit fields, leaf_name and Tag
        /// leave it unchanged, and only the modified setter clears it.
        /// </summary>
        protected bool _modified;
        protected bool _Approved;
        protected DateTime _InsertDate = DateTime.UtcNow;

        protected object _tag = null;

        public static string secureToken = "SECURE_TOKEN_PLACEHOLDER";

        /// <summary>
        /// One user shared by every BizObject in the process; replacing it changes the name that
        /// CurrentUserName, SetCreatedInfo and SetModifiedInfo write.
        /// </summary>
        public static UserNode CurrentUser = new UserNode();

        /// <summary>
        /// Zero means no value has been drawn yet.
        /// </summary>
        private static long _id_helper = 0;

        /// <summary>
        /// Draws once and keeps the value for the life of the process, so every caller gets the
        /// same tag. A draw that happens to be zero is not kept, and the next read draws again.
        /// </summary>
        public static long id_helper
        {
            get
            {
                if (_id_helper == 0)
                {
                    return _id_helper = GetRandom();
                }
                else
                    return _id_helper;
            }
        }

        public long id
        {
            get { return _id; }
            set { _id = value; _modified = true; }
        }
        public DateTime creation_date
        {
            get { return _creationDate; }
            set { _creationDate = value; }
        }
        public DateTime modification_date
        {
            get { return _modificationDate; }
            set { _modificationDate = value; }
        }
        public string created_by
        {
            get { return _createdBy; }
            set { _createdBy = value; }
        }
        public string modified_by
        {
            get { return _modifiedBy; }
            set { _modifiedBy = value; }
        }

        public bool IsNew
        {
            get
            {
                // Any id of -1 or below counts as unsaved, not just the initial -1.
                return (_id <= -1);
            }
        }

        public static string CurrentUserName
        {
            get { return PMS105CL.Provider.BizObject.CurrentUser.UserName; }
        }

        /// <summary>
        /// Get a 'cryptographically strong' random number. 
        /// </summary>
        private static long GetRandom()
        {
            using (RNGCryptoServiceProvider RNG = new RNGCryptoServiceProvider())
            {
                byte[] bint64 = new byte[8];

                RNG.GetBytes(bint64);

                long returnValue = 0;

                int i = 0;
                // Assembles the eight bytes little-endian, so byte 0 fills bits 0-7 and byte 7
                // fills bits 56-63. Bytes 01 00 00 00 00 00 00 00 give 1, and a set high bit in
                // byte 7 gives a negative value, so any long can come out.
                foreach (byte b8 in bint64)
                {
                    returnValue |= ((long)b8 & 0xFF) << ((i++) * 8);
                }

                return returnValue;
            }
        }
        public long sort_order
        {
            get { return _sortOrder; }
            set { _sortOrder = value; _modified = true; }
        }
        public int related_id
        {
            get { return _relatedID; }
            set { _relatedID = value; _modified = true; }
        }
        public string related_id_long
        {
            // Pads to at least eight digits: 42 gives "00000042", -1 gives "-00000001", and a
            // nine-digit id is shown in full.
            get { return _relatedID.ToString("D8"); }
        }
        public long leaf_id
        {
            get { return _leafID; }
            set { _leafID = value; _modified = true; }
        }
        public string leaf_name
        {
            get { return _leafName; }
            set { _leafName = value; }
        }
        public long parent_id
        {
            get { return _parentID; }
            set { _parentID = value; _modified = true; }
        }
        public long content_type
        {
            get { return _contentType; }
            set { _contentType = value; _modified = true; }
        }
        public string title
        {
            get { return _title; }
            set { _title = value; _modified = true; }
        }
        public string summary
        {
            get { return _summary; }
            set { _summary = value; _modified = true; }
        }
        public string content
        {
            get { return _content; }
            set { _content = value; _modified = true; }
        }
        public bool modified
        {
            get { return _modified; }
            set { _modified = value; }
        }
        public DateTime insert_date
        {
            get { return _InsertDate; }
            set { _InsertDate = value; _modified = true; }
        }

        /// <summary>
        /// Read-only views of the two audit dates, each formatted by HijriDateShort.
        /// </summary>
        public string creation_date_hjr { get { return HijriDateShort(creation_date); } }
        public string modification_date_hrj { get { return HijriDateShort(modification_date); } }

        public bool Approved
        {
            get { return _Approved; }
            set { _Approved = value; _modified = true; }
        }

        public object Tag
        {
            get
            {
                return this._tag;
            }
            // Free slot for caller data; setting it does not raise modified.
            set
            {
                this._tag = value;
            }
        }


        /// <summary>
        /// Compares by sort_order; if the object to be compared against is not a BizObject,
        /// the current object is treated as greater.
        /// </summary>
        public int CompareTo(object obj)
        {
            // A null argument reaches the catch through a NullReferenceException on the member
            // read, and any other type reaches it through an InvalidCastException.
            try
            {
                return this.sort_order.CompareTo(((BizObject)obj).sort_order);
            }
            catch
            {
                // Comparing a value with one less than itself yields 1 in the usual case, e.g. 10
                // against 9.
                return this.sort_order.CompareTo(this.sort_order - 1);
            }
        }

        /// <summary>
        /// Call before saving a change. The name comes from the shared CurrentUser at call time,
        /// not from whoever created the object.
        /// </summary>
        public void SetModifiedInfo()
        {
            modified_by = CurrentUserName;
            modification_date = DateTime.UtcNow;
        }

        /// <summary>
        /// Neither this nor SetModifiedInfo raises modified, because the audit setters do not.
        /// </summary>
        public void SetCreatedInfo()
        {
            created_by = PMS105CL.Provider.BizObject.CurrentUser.UserName;
            creation_date = DateTime.UtcNow;
        }

        // Accepts a system date & time displays
        //   {0} الثلاثاء 06 شوال 1435
        //   {1} 08/07/2014
        public static string HijriDateLong(DateTime someDate)
        {
            // A new culture is built on each call, so changing its Calendar touches no shared
            // instance. ar-SA with HijriCalendar gives the first part, and ar-AE with
            // GregorianCalendar gives the second.
            CultureInfo arSA = new CultureInfo("ar-SA");
            arSA.DateTimeFormat.Calendar = new HijriCalendar();

            CultureInfo arAE = new CultureInfo("ar-AE");
            arAE.DateTimeFormat.Calendar = new GregorianCalendar();

            // The day name appears only in the Hijri part; the Gregorian part has day, month name
            // and year.
            return String.Format("({0} هـ) الموافق ({1}م)", someDate.ToString("dddd dd MMMM yyyy",arSA), someDate.ToString("dd MMMM yyyy", arAE));
        }
        public static string HijriDateShort(DateTime someDate)
        {
            CultureInfo arSA = new CultureInfo("ar-SA");
            arSA.DateTimeFormat.Calendar = new HijriCalendar();

            // Uses the same ar-SA Hijri settings as HijriDateLong, without the day name and
            // without the Gregorian part.
            return someDate.ToString("dd MMMM, yyyy", arSA);
        }
        public static string ConvertNullToEmptyString(string input)
        {
            return input == null ? "" : input;
        }
        public static int ConvertNullToValueInt(string input,int def)
        {
            // A null string gives def; any other value goes through int.Parse, so "12" gives 12
            // while "" or "abc" throws FormatException.
            return input == null ? def : int.Parse(input);
        }
    }
}
