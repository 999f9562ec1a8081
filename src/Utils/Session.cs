/*
 * Keeps process-wide login and school state in static properties that any caller can read or
 * overwrite. Clear resets only the per-user fields. Subscription versus client mode is worked out
 * from SchoolId on every read.
 */
namespace TORLANIX.Utils
{
    public static class Session
    {
        public static string SchoolId { get; set; } = "";
        public static string SchoolName { get; set; } = "";
        public static string MarketBy { get; set; } = "Northwind Learning";
        public static string MobileAppKey { get; set; } = "";
        public static string BaseUrl { get; set; } = "";

        /// <summary>
        /// <see langword="true"/> when <see cref="SchoolId"/> is a numeric subscriber id (&gt;= 5000).
        /// <see langword="false"/> for traditional client installs.
        /// </summary>
        public static bool IsSubscription =>
            int.TryParse(SchoolId, out int numericId) && numericId >= 5000;

        /// <summary>
        /// An empty or non-numeric SchoolId such as "A12" fails the parse and counts as client
        /// mode, as does any number below 5000, such as 4999.
        /// </summary>
        public static bool IsClientMode => !IsSubscription;

        /// <summary>
        /// Resets the user fields declared below and leaves the school and connection properties
        /// untouched; ObjectType goes back to TEACHER rather than empty.
        /// </summary>
        public static void Clear()
        {
            UserNo = "";
            ObjectId = "";
            ObjectType = "TEACHER";
            ObjectName = "";
            Designation = "";
            MobileNo = "";
        }

        public static string UserNo { get; set; } = "";
        public static string ObjectId { get; set; } = "";
        public static string ObjectType { get; set; } = "TEACHER";
        public static string ObjectName { get; set; } = "";
        public static string Designation { get; set; } = "";
        public static string MobileNo { get; set; } = "";
    }
}
