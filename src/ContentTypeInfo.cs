namespace Lorrevo.EmailSync
{
    /// <summary>
    /// Identifies the content type of the document sets that mail is filed in.
    /// </summary>
    public class ContentTypeInfo
    {
        public string Id { get; set; }

        /// <summary>
        /// Copies every value from s onto t.
        /// </summary>
        public static void Copy(ContentTypeInfo s, ContentTypeInfo t)
        {
            t.Id = s.Id;
        }
    }
}
