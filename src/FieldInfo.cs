namespace Lorrevo.EmailSync
{
    /// <summary>
    /// Identifies a SharePoint field by its internal name and its title.
    /// </summary>
    public class FieldInfo
    {
        public string InternalName { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// Copies every value from s onto t.
        /// </summary>
        public static void Copy(FieldInfo s, FieldInfo t)
        {
            t.InternalName = s.InternalName;
            t.Title = s.Title;
        }
    }
}
