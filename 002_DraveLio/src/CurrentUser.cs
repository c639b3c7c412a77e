/*
 * Holds the logged-in user's identity, permission flags and a surcharge amount in static fields,
 * so one shared session is visible to the whole process; Clear puts every one of these fields back
 * to its default.
 */
namespace DraveLio
{
    /// <summary>
    /// User session info.
    /// </summary>
    public static class CurrentUser
    {
        public static int UserID;
        public static string LoginName;
        public static string FullName;
        public static string Role;

        // Permission summary
        public static bool Perm_PriceEdit;
        public static bool Perm_Discount;
        public static bool Perm_QuotePrint;
        public static bool Perm_Return;
        public static bool Perm_ProductEdit;
        public static bool Perm_ClientEdit;
        public static bool Perm_Maintenance;
        public static bool Perm_DailyClose;
        public static bool Perm_StockIn;
        public static bool Perm_NewVale;
        /// <summary>
        /// Decimal amount kept with the session; Clear sets it back to 0m.
        /// </summary>
        public static decimal CurrentSurcharge;

        /// <summary>
        /// Resets all fields: 0 for the ID, null for the strings, false for every permission flag
        /// and 0m for the surcharge, so nothing from the previous user is left behind.
        /// </summary>
        public static void Clear()
        {
            UserID = 0;
            LoginName = null;
            FullName = null;
            Role = null;
            Perm_PriceEdit = false;
            Perm_Discount = false;
            Perm_QuotePrint = false;
            Perm_Return = false;
            Perm_ProductEdit = false;
            Perm_ClientEdit = false;
            Perm_Maintenance = false;
            Perm_DailyClose = false;
            Perm_StockIn = false;
            Perm_NewVale = false;
            CurrentSurcharge = 0m;
        }
    }
}
