namespace Lorrevo.EmailSync
{
    /// <summary>
    /// Identifies an Outlook folder by its entry and store ids.
    /// </summary>
    public class OutlookFolderInfo
    {
        public string EntryID { get; set; }
        public string StoreID { get; set; }

        /// <summary>
        /// Copies every value from s onto t.
        /// </summary>
        public static void Copy(OutlookFolderInfo s, OutlookFolderInfo t)
        {
            t.EntryID = s.EntryID;
            t.StoreID = s.StoreID;
        }
    }
}
