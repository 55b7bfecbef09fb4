using System;

namespace Lorrevo.EmailSync
{
    /// <summary>
    /// Identifies the target SharePoint list by its web, its id and its title.
    /// </summary>
    public class ListInfo
    {
        public Guid WebId { get; set; }
        public Guid ListId { get; set; }
        public string ListTitle { get; set; }

        /// <summary>
        /// Copies every value from s onto t.
        /// </summary>
        public static void Copy(ListInfo s, ListInfo t)
        {
            t.WebId = s.WebId;
            t.ListId = s.ListId;
            t.ListTitle = s.ListTitle;
        }
    }
}
