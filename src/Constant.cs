namespace Lorrevo.EmailSync
{
    /// <summary>
    /// Names and values shared by the sync code.
    /// </summary>
    public static class Constant
    {
        public const string ProductName = "EmailSync";

        /// <summary>
        /// MAPI schema name of the internet message id (PR_INTERNET_MESSAGE_ID).
        /// </summary>
        public const string PrInternetMessageId = "http://schemas.microsoft.com/mapi/proptag/0x1035001E";

        /// <summary>
        /// Outlook item property that a received-time filter names.
        /// </summary>
        public const string OlReceived = "ReceivedTime";

        public const string LastSyncFileName = "LastSync.txt";

        public const string ThreadIdFieldInternalName = "EmailThreadId";
        public const string ThreadTopicFieldInternalName = "EmailThreadTopic";
        public const string ReceivedFieldInternalName = "EmailReceived";
        public const string MailIdFieldInternalName = "EmailMailId";
        public const string LastRefreshFieldName = "EmailLastRefresh";

        /// <summary>
        /// The characters that XML 1.0 does not allow.
        /// </summary>
        public const string XmlProhibited = @"[\x00-\x08\x0B\x0C\x0E-\x1F\uFFFE\uFFFF]";
    }
}
