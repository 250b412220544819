/*
 * Process-wide static settings: the two connection strings read by the context constructors, the
 * company id and a flag for a disabled database.
 */
namespace TorriTra
{
    public class csDbConfig
    {
        public csDbConfig()
        {
        }

        public static string analyticsBaseStr;
        public static string hydroStabBaseStr;
        public static int companyId = -1; //Belirlenemiyor => -1
        //Database Bağlantısı başarısız ise.
        public static bool DatabaseDisabled = false;
    }
}
