namespace Lorrevo.EmailSync
{
    /// <summary>
    /// The user's account settings that the settings dialog edits.
    /// </summary>
    public class Account
    {
        /// <summary>
        /// Gets or sets a value indicating whether the prompt on start is turned off.
        /// </summary>
        public bool NotPromptOnStart { get; set; }
    }
}
