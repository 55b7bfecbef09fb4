/*
 * Builds three mails in an Outlook folder, points a profile at that folder and at a list of the
 * web at WebUrl, and makes sure each mapped field exists on the list before syncing. Each mail
 * that the list does not yet hold is then written into its thread's item, or into a new item, with
 * its fields, attachments, body and saved mail. The ids of the items touched are printed with
 * their values and attachment URLs. A second profile then files the first mail into a document set
 * of the Documents library and reports which of its files are found at the URLs built from the
 * set's name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Lorrevo.EmailSync;
using Lorrevo.EmailSync.SPListSvc;
using Microsoft.Office.Interop.Outlook;
using Microsoft.SharePoint.Client;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Attachment = Microsoft.Office.Interop.Outlook.Attachment;
using Folder = Microsoft.Office.Interop.Outlook.Folder;

namespace Lorrevo.EmailSync.Example
{
    /// <summary>
    /// The caller's part, against the stand-in Outlook and the stand-in SharePoint server started
    /// from stubs/SharePointServer/site.xml: copies a folder's mail into the site's Mail list, then
    /// files the first mail into a document set of its Documents library.
    /// </summary>
    public static class Program
    {
        const string WebUrl = "http://127.0.0.1:8383/sites/mail";
        const string SmtpAddress = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
        /// <summary>
        /// Both profiles and every web lookup use this one web id, so the list ids given to
        /// NewProfile have to belong to this web.
        /// </summary>
        static readonly Guid WebId = new Guid("6f1b0a4e-2c7d-4f3b-9a51-0d2e8c1b7a01");

        public static void Main()
        {
            Application app = new Application();
            // GetFolderFromID matches on both ids, so they must equal the ones copied onto the
            // profile below, or the folder lookup throws.
            Folder inbox = new Folder { EntryID = "inbox", StoreID = "store" };
            app.Session.Folders.Add(inbox);
            // The reply's index below is this one with four more characters, so both share their
            // first 44 characters, while the third mail's index starts with a different run.
            MailItem first = NewMail("Budget: Q1", "<1@example.com>", new string('A', 44), "ann@example.com");
            first.Attachments.Add(new Attachment { FileName = "budget.xlsx", Content = Encoding.UTF8.GetBytes("figures") });
            Attachment logo = new Attachment { FileName = "logo.png", Content = new byte[] { 137, 80, 78, 71 } };
            // This value equals the cid in the HTML body set below, which ties the inline image to
            // this attachment.
            logo.PropertyAccessor.Properties["http://schemas.microsoft.com/mapi/proptag/0x3712001E"] = "logo@example.com";
            first.Attachments.Add(logo);
            first.HTMLBody = "<p>Figures attached.</p><img width=1 src=\"cid:logo@example.com\" alt=\"logo\">";
            MailItem reply = NewMail("RE: Budget: Q1", "<2@example.com>", new string('A', 44) + "0001", "bob@example.com");
            MailItem exchange = NewMail("Office move", "<3@example.com>", new string('B', 44), null);
            exchange.SenderEmailType = "EX";
            // PropertyAccessor.BinaryToString turns these bytes into 0E01, the ID of the address
            // entry added next, so this Exchange sender, which has no SMTP address of its own, can
            // be matched to an entry that carries a primary SMTP address.
            exchange.PropertyAccessor.Properties["http://schemas.microsoft.com/mapi/proptag/0x0C190102"] = new byte[] { 0x0E, 0x01 };
            app.Session.AddressEntries.Add(new AddressEntry { ID = "0E01", AddressEntryUserType = OlAddressEntryUserType.olExchangeUserAddressEntry, ExchangeUser = new ExchangeUser { PrimarySmtpAddress = "facilities@corp.example.com" } });
            inbox.Items.AddRange(new[] { first, reply, exchange });

            Profile profile = NewProfile("1d4e2f60-8b3a-4c9e-a7f1-5e6d7c8b9a02", "Mail");
            profile.OutlookFolderInfo.EntryID = inbox.EntryID;
            profile.OutlookFolderInfo.StoreID = inbox.StoreID;
            // The chained assignment sets all six flags to true, so From, To, Cc and Bcc are
            // saved, thread merging is on and attachments are uploaded.
            profile.SaveFrom = profile.SaveTo = profile.SaveCc = profile.SaveBcc = profile.MergeByThread = profile.SaveAttachments = true;
            ClientContext context = Utility.GetSharePointContext(profile);
            Lists listService = Utility.GetSharePointListService(profile);
            // Returns the list's field with the given internal name, creating a date or a text
            // field with the title when the lookup gives null; only the internal name and the
            // title are kept on the profile.
            Func<string, string, bool, FieldInfo> field = (title, internalName, isDate) =>
            {
                Field found = Utility.GetFieldByInternalName(context, WebId, profile.SharePointListInfo.ListId, internalName)
                    ?? (isDate ? Utility.CreateDateTimeField(context, WebId, profile.SharePointListInfo.ListId, title, internalName, "TRUE", "TRUE", "TRUE")
                    : Utility.CreateTextField(context, WebId, profile.SharePointListInfo.ListId, title, internalName, "TRUE", "TRUE", "TRUE"));
                return new FieldInfo { InternalName = found.InternalName, Title = found.Title };
            };
            profile.SubjectFieldInfo = field("Title", "Title", false);
            profile.FromFieldInfo = field("From", "EmailFrom", false);
            profile.ToFieldInfo = field("To", "EmailTo", false);
            profile.CcFieldInfo = field("Cc", "EmailCc", false);
            profile.BccFieldInfo = field("Bcc", "EmailBcc", false);
            profile.DomainFieldInfo = field("Domain", "EmailDomain", false);
            profile.SenderNameFieldInfo = field("Sender", "EmailSenderName", false);
            profile.EmailIdFieldInfo = field("Mail ID", Constant.MailIdFieldInternalName, false);
            profile.ThreadIdFieldInfo = field("Thread ID", Constant.ThreadIdFieldInternalName, false);
            profile.ThreadTopicFieldInfo = field("Thread Topic", Constant.ThreadTopicFieldInternalName, false);
            profile.ReceivedFieldInfo = field("Received", Constant.ReceivedFieldInternalName, true);
            profile.SentFieldInfo = field("Sent", "EmailSent", true);
            // The body is a note field, looked up and created the same way, because it receives
            // the merged body text below.
            Field body = Utility.GetFieldByInternalName(context, WebId, profile.SharePointListInfo.ListId, "EmailBody")
                ?? Utility.CreateNoteField(context, WebId, profile.SharePointListInfo.ListId, "Body", "EmailBody", "TRUE", "TRUE", "TRUE", true);
            profile.BodyFieldInfo = new FieldInfo { InternalName = body.InternalName, Title = body.Title };

            // A sorted set, so an item that several mails of one thread land in is printed once,
            // and items come out in ascending id order.
            SortedSet<int> itemIds = new SortedSet<int>();
            foreach (MailItem mail in Utility.GetOutlookFolder(profile, app).Items)
            {
                // A mail whose id the list already holds is skipped, so running the loop again
                // adds nothing for it.
                if (Utility.FindMailItemInSPList(profile, context, Utility.GetEmailID(mail)))
                {
                    continue;
                }
                // The thread item is found from the header taken from the mail's conversation
                // index; because the reply's index begins with the first mail's, the reply can
                // land on the first mail's item.
                ListItem item = Utility.GetListThreadItemByIndex(profile, context, Utility.ExtractHeaderFromThreadIndex(mail.ConversationIndex));
                // A new item is made when no thread item exists or when IsItemFull reports that
                // the item's body field cannot take this mail's HTML body.
                if (item == null || Utility.IsItemFull(item, profile.BodyFieldInfo.InternalName, mail.HTMLBody))
                {
                    List list = context.Site.OpenWebById(WebId).Lists.GetById(profile.SharePointListInfo.ListId);
                    item = list.AddItem(new ListItemCreationInformation());
                    // Update and ExecuteQuery create the item on the server first, so it has an Id
                    // that the Lists service calls below can address.
                    item.Update();
                    context.ExecuteQuery();
                }
                string emailBody;
                // Fields are set first; the attachment upload then hands back emailBody, which
                // BuildEmailBody needs, so the body can only be merged after that step.
                Utility.UpdateSPItem(profile, context, item, mail, app, null, true);
                Utility.UploadAttachmentsToListItem(profile, context, listService, item, mail, out emailBody);
                Utility.MergeBodyFieldValue(item, profile.BodyFieldInfo.InternalName, Utility.BuildEmailBody(mail, app, emailBody));
                // Saves the fields and the merged body in one round trip before the mail itself is
                // uploaded through the Lists service.
                item.Update();
                context.ExecuteQuery();
                Utility.UploadEmailToListItem(profile, listService, item, mail);
                itemIds.Add(item.Id);
            }

            // Each item is read again by id, so the printed values are the ones stored on the
            // server, not the ones set locally.
            foreach (int id in itemIds)
            {
                ListItem item = Utility.GetListItemById(profile, context, id.ToString());
                Console.WriteLine("Mail item " + id + ":");
                foreach (KeyValuePair<string, object> value in item.FieldValues.Where(v => v.Value != null))
                {
                    Console.WriteLine("  " + value.Key + " = " + value.Value);
                }
                foreach (string url in Utility.GetListItemAttachmentTable(profile, listService, item).Values)
                {
                    Console.WriteLine("  attachment " + url);
                }
            }

            // The library profile gives its fields by name here rather than looking them up or
            // creating them.
            Profile library = NewProfile("2a5b3c71-9c4d-4daf-b802-6f7e8d9cab03", "Documents");
            library.ContentTypeInfo.Id = "0x0120D520";
            library.SubjectFieldInfo = new FieldInfo { InternalName = "EmailSubject", Title = "Subject" };
            library.EmailIdFieldInfo = new FieldInfo { InternalName = Constant.MailIdFieldInternalName, Title = "Mail ID" };
            library.ThreadIdFieldInfo = new FieldInfo { InternalName = Constant.ThreadIdFieldInternalName, Title = "Thread ID" };
            library.ThreadTopicFieldInfo = new FieldInfo { InternalName = Constant.ThreadTopicFieldInternalName, Title = "Thread Topic" };
            library.ReceivedFieldInfo = new FieldInfo { InternalName = Constant.ReceivedFieldInternalName, Title = "Received" };
            library.SentFieldInfo = new FieldInfo { InternalName = "EmailSent", Title = "Sent" };
            ClientContext libraryContext = Utility.GetSharePointContext(library);
            ListItem docSet = Utility.CreateDocumentSet(library, libraryContext, Utility.GetSharePointListService(library), first);
            // The same list object goes to all three calls below, so field values that one call
            // adds are seen by the later ones.
            List<Lorrevo.EmailSync.SPCopySvc.FieldInformation> fileFields = new List<Lorrevo.EmailSync.SPCopySvc.FieldInformation>();
            Utility.UpdateSPItem(library, libraryContext, docSet, first, app, fileFields, true);
            string docSetBody;
            Utility.UploadAttachmentsToDocSet(library, libraryContext, Utility.GetSharePointCopyService(library), docSet, first, out docSetBody, fileFields);
            Utility.UploadEmailToDocSet(library, libraryContext, Utility.GetSharePointCopyService(library), docSet, first, fileFields);

            Console.WriteLine("Document set " + docSet.DisplayName + ":");
            Web web = libraryContext.Site.OpenWebById(WebId);
            // The expected names are the two attachments and the saved mail, whose name passes
            // through SanitizeFileName because the subject holds a colon.
            foreach (string name in new[] { "budget.xlsx", "logo.png", Utility.SanitizeFileName(first.Subject + ".msg") })
            {
                // Each file is looked for inside the document set's folder, which is addressed by
                // the set's display name.
                Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativeUrl("/sites/mail/Documents/" + docSet.DisplayName + "/" + name);
                libraryContext.Load(file);
                libraryContext.ExecuteQuery();
                Console.WriteLine("  " + name + (file.Exists ? " is filed" : " is not filed"));
            }
            Logger.Close();
        }

        /// <summary>
        /// Builds a profile for one list of the web; the folder named after the profile's ID under
        /// the user's local app data is created first, and CreateDirectory does nothing when it
        /// already exists.
        /// </summary>
        static Profile NewProfile(string listId, string listTitle)
        {
            Profile profile = new Profile { SharePointSiteUrl = WebUrl, SharePointWebUrl = WebUrl, SaveSubject = true };
            profile.SharePointListInfo.WebId = WebId;
            profile.SharePointListInfo.ListId = new Guid(listId);
            profile.SharePointListInfo.ListTitle = listTitle;
            Directory.CreateDirectory(System.Windows.Forms.Application.LocalUserAppDataPath + @"\" + profile.ID);
            return profile;
        }

        static MailItem NewMail(string subject, string messageId, string conversationIndex, string sender)
        {
            MailItem mail = new MailItem { Subject = subject, SenderName = sender == null ? "Facilities" : sender.Split('@')[0], SenderEmailType = "SMTP", SenderEmailAddress = sender };
            // Sent an hour ago and received 50 minutes ago, so each mail arrives ten minutes after
            // it is sent.
            mail.SentOn = DateTime.Now.AddHours(-1);
            mail.ReceivedTime = DateTime.Now.AddMinutes(-50);
            // Removing the prefix gives RE: Budget: Q1 the topic Budget: Q1, the same topic as the
            // first mail's.
            mail.ConversationTopic = subject.Replace("RE: ", string.Empty);
            mail.ConversationIndex = conversationIndex;
            mail.Body = "Hello";
            mail.HTMLBody = "<p>Hello</p>";
            mail.PropertyAccessor.Properties[Constant.PrInternetMessageId] = messageId;
            Recipient to = new Recipient { Name = "Team", Type = (int)OlMailRecipientType.olTo, Resolved = true };
            to.PropertyAccessor.Properties[SmtpAddress] = "team@example.com";
            mail.Recipients.Add(to);
            return mail;
        }
    }
}
