using System.IO;
using System.Text;

namespace PMS105CL.Properties
{
    /// <summary>
    /// The files of the Resources folder, compiled into the library.
    /// </summary>
    public class Resources
    {
        public static string cli_help => Encoding.UTF8.GetString(Read("cli_help.txt"));
        public static string schema_sql => Encoding.UTF8.GetString(Read("schema.sql"));
        public static byte[] BERNHC => Read("BERNHC.ttf");
        public static byte[] ae_AlBattar => Read("ae_AlBattar.ttf");
        public static byte[] AdvertisingBold => Read("AdvertisingBold.ttf");

        static byte[] Read(string name)
        {
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("PMS105CL.Resources." + name))
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
