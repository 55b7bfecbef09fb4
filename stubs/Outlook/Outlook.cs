// Stand-in for Outlook's interop assembly (Outlook is a host program and is not rebuilt here).
// Plain classes with the members that the library calls; they hold what a test or the example
// puts in. SaveAs and SaveAsFile write real files; the mail is saved as plain text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlAddressEntryUserType
    {
        olExchangeUserAddressEntry = 0,
        olExchangeRemoteUserAddressEntry = 5,
        olSmtpAddressEntry = 30
    }

    public enum OlMailRecipientType
    {
        olTo = 1,
        olCC = 2,
        olBCC = 3
    }

    public enum OlSaveAsType
    {
        olMSGUnicode = 9
    }

    public class Application
    {
        public NameSpace Session { get; } = new NameSpace();
    }

    public class NameSpace
    {
        public List<Folder> Folders { get; } = new List<Folder>();
        public List<AddressEntry> AddressEntries { get; } = new List<AddressEntry>();

        public Folder GetFolderFromID(string entryIDFolder, string entryIDStore)
        {
            Folder folder = Folders.FirstOrDefault(f => f.EntryID == entryIDFolder && f.StoreID == entryIDStore);
            if (folder == null)
            {
                throw new ArgumentException("The folder " + entryIDFolder + " is not in store " + entryIDStore);
            }
            return folder;
        }

        public AddressEntry GetAddressEntryFromID(string id)
        {
            return AddressEntries.FirstOrDefault(a => a.ID == id);
        }
    }

    public class Folder
    {
        public string EntryID { get; set; }
        public string StoreID { get; set; }
        public List<MailItem> Items { get; } = new List<MailItem>();
    }

    public class PropertyAccessor
    {
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public object GetProperty(string schemaName)
        {
            object value;
            // An unset property throws ArgumentException here, where Outlook raises a COM error.
            if (!Properties.TryGetValue(schemaName, out value))
            {
                throw new ArgumentException("The property " + schemaName + " is not set");
            }
            return value;
        }

        public string BinaryToString(object value)
        {
            return BitConverter.ToString((byte[])value).Replace("-", string.Empty);
        }
    }

    public class AddressEntry
    {
        public string ID { get; set; }
        public OlAddressEntryUserType AddressEntryUserType { get; set; }
        public ExchangeUser ExchangeUser { get; set; }
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();

        /// <summary>
        /// Returns whatever ExchangeUser holds, whatever the entry's AddressEntryUserType is;
        /// Outlook gives null for an entry that is not an Exchange user.
        /// </summary>
        public ExchangeUser GetExchangeUser()
        {
            return ExchangeUser;
        }
    }

    public class ExchangeUser
    {
        public string PrimarySmtpAddress { get; set; }
    }

    public class Recipient
    {
        public string Name { get; set; }
        public int Type { get; set; }
        public bool Resolved { get; set; }
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
    }

    public class Attachment
    {
        public string FileName { get; set; }
        public byte[] Content { get; set; }
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();

        public void SaveAsFile(string path)
        {
            File.WriteAllBytes(path, Content);
        }
    }

    public class MailItem
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public string HTMLBody { get; set; }
        public string SenderName { get; set; }
        public string SenderEmailAddress { get; set; }
        public string SenderEmailType { get; set; }
        public DateTime SentOn { get; set; }
        public DateTime ReceivedTime { get; set; }
        public string ConversationIndex { get; set; }
        public string ConversationTopic { get; set; }
        public List<Recipient> Recipients { get; } = new List<Recipient>();
        public List<Attachment> Attachments { get; } = new List<Attachment>();
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();

        public void SaveAs(string path, OlSaveAsType type)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("From: ").Append(SenderName).Append(" <").Append(SenderEmailAddress).AppendLine(">");
            sb.Append("To: ").AppendLine(string.Join("; ", Recipients.Select(r => r.Name)));
            sb.Append("Sent: ").AppendLine(SentOn.ToString("R"));
            sb.Append("Subject: ").AppendLine(Subject);
            sb.AppendLine().Append(Body);
            File.WriteAllText(path, sb.ToString());
        }
    }
}
