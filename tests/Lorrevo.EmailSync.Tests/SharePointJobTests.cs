using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Lorrevo.EmailSync.SPCopySvc;
using Lorrevo.EmailSync.SPListSvc;
using Microsoft.Office.Interop.Outlook;
using Microsoft.SharePoint.Client;
using SharePointServer;
using Xunit;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Attachment = Microsoft.Office.Interop.Outlook.Attachment;

namespace Lorrevo.EmailSync.Tests
{
    /// <summary>
    /// The jobs that run against the stand-in SharePoint server.
    /// </summary>
    public class SharePointJobTests
    {
        /// <summary>
        /// Content for every uploaded attachment and copied file.
        /// </summary>
        static readonly byte[] Bytes = Encoding.UTF8.GetBytes("file");
        readonly Application app = new Application();

        [Fact]
        public void OnPremisesSite()
        {
            Profile profile = Site.NewProfile(false);
            ListItem item = Site.AddItem(profile, Utility.GetSharePointContext(profile), "Item");
            Lists listService = Utility.GetSharePointListService(profile);
            // The list service points at the web URL plus "/_vti_bin/Lists.asmx".
            Assert.Equal(Site.WebUrl + "/_vti_bin/Lists.asmx", listService.Url);
            listService.AddAttachment(profile.SharePointListInfo.ListTitle, item.Id.ToString(), "a.txt", Bytes);
            // The attachment table is keyed by file name.
            Assert.Equal("a.txt", Utility.GetListItemAttachmentTable(profile, listService, item).Keys.Single());

            CopyResult[] results;
            // One destination URL yields one CopyResult, which has to report success.
            Utility.GetSharePointCopyService(profile).CopyIntoItems("b.txt", new[] { "http://127.0.0.1/sites/mail/Documents/b.txt" }, new[] { new FieldInformation() }, Bytes, out results);
            Assert.Equal(CopyErrorCode.Success, results.Single().ErrorCode);
        }

        [Fact]
        public void Office365Site()
        {
            // The Office 365 profile signs in with a user name and password instead of on-premises
            // credentials.
            Profile profile = new Profile { SharePointSiteUrl = "http://127.0.0.1:8383/sites/cloud", SharePointWebUrl = "http://127.0.0.1:8383/sites/cloud", IsOffice365 = true, UserName = "mail@contoso.onmicrosoft.com", Password = "Cloud-Pass-1" };
            // Uses the first web of the site flagged as Office 365 on the server.
            SPWeb web = Site.Server.Sites.Single(s => s.Office365).Webs[0];
            profile.SharePointListInfo.WebId = web.Id;
            profile.SharePointListInfo.ListId = web.Lists[0].Id;
            profile.SharePointListInfo.ListTitle = "Mail";
            ClientContext context = Utility.GetSharePointContext(profile);
            Assert.Equal("Title", Utility.GetFieldByTitle(context, profile.SharePointListInfo.WebId, profile.SharePointListInfo.ListId, "Title").InternalName);
            ListItem item = Site.AddItem(profile, context, "Cloud");
            // A freshly added item has no attachments, so its table is empty.
            Assert.Empty(Utility.GetListItemAttachmentTable(profile, Utility.GetSharePointListService(profile), item));
            CopyResult[] results;
            Utility.GetSharePointCopyService(profile).CopyIntoItems("c.txt", new[] { "http://127.0.0.1/sites/cloud/Documents/c.txt" }, new[] { new FieldInformation() }, Bytes, out results);
            Assert.Equal(CopyErrorCode.Success, results.Single().ErrorCode);

            profile.IsOffice365 = false;
            // The same site reached without the Office 365 flag is refused with a WebException, so
            // the login mode must match the site.
            Assert.Throws<WebException>(() => Utility.GetFieldByTitle(Utility.GetSharePointContext(profile), profile.SharePointListInfo.WebId, profile.SharePointListInfo.ListId, "Title"));
            profile.IsOffice365 = true;
            profile.Password = "wrong";
            // A wrong password fails with a message containing "Authentication Failure".
            System.Exception refused = Assert.ThrowsAny<System.Exception>(() => Utility.GetFieldByTitle(Utility.GetSharePointContext(profile), profile.SharePointListInfo.WebId, profile.SharePointListInfo.ListId, "Title"));
            Assert.Contains("Authentication Failure", refused.Message);
            // Building the list and copy services also fails with the wrong password, not just the
            // later calls on them.
            Assert.ThrowsAny<System.Exception>(() => Utility.GetSharePointListService(profile));
            Assert.ThrowsAny<System.Exception>(() => Utility.GetSharePointCopyService(profile));
        }

        [Fact]
        public void EmailFields()
        {
            Profile profile = Site.NewProfile(false);
            ClientContext context = Utility.GetSharePointContext(profile);
            Guid webId = profile.SharePointListInfo.WebId, listId = profile.SharePointListInfo.ListId;
            Assert.Equal("Received", Utility.GetFieldByInternalName(context, webId, listId, Constant.ReceivedFieldInternalName).Title);
            // Lookups go by title or by internal name; the title "Body" maps to the internal name
            // "EmailBody".
            Assert.Equal("EmailBody", Utility.GetFieldByTitle(context, webId, listId, "Body").InternalName);
            Assert.Null(Utility.GetFieldByInternalName(context, webId, listId, "Missing"));
            // Missing fields give null rather than an exception.
            Assert.Null(Utility.GetFieldByTitle(context, webId, listId, "Missing"));
            // The stored field types for sender, sent date and body are Text, DateTime and Note.
            Assert.Equal(new[] { "Text", "DateTime", "Note" }, new[] { "EmailFrom", "EmailSent", "EmailBody" }.Select(n => Site.Stored(profile).Fields.Single(f => f.InternalName == n).Type));

            // Field creation throws when a name argument is blank or null, instead of returning
            // null.
            Assert.Throws<System.Exception>(() => Utility.CreateNoteField(context, webId, listId, " ", "Other", "TRUE", "TRUE", "TRUE", false));
            Assert.Throws<System.Exception>(() => Utility.CreateDateTimeField(context, webId, listId, "Other", null, "TRUE", "TRUE", "TRUE"));
        }

        [Fact]
        public void FindingSyncedMail()
        {
            Profile profile = Site.NewProfile(false);
            ClientContext context = Utility.GetSharePointContext(profile);
            MailItem mail = Site.NewMail("Budget: Q1");
            // Before any item carries this mail's ID, the search finds nothing.
            Assert.False(Utility.FindMailItemInSPList(profile, context, Utility.GetEmailID(mail)));
            ListItem item = Site.AddItem(profile, context, "Budget");
            // Saving the mail onto the item stamps the mail ID, thread index and received time
            // that the finders below search on.
            Utility.UpdateSPItem(profile, context, item, mail, app, null, true);

            Assert.True(Utility.FindMailItemInSPList(profile, context, Utility.GetEmailID(mail)));
            // Thread lookup uses the first 44 characters of the conversation index.
            Assert.Equal(item.Id, Utility.GetListThreadItemByIndex(profile, context, mail.ConversationIndex.Substring(0, 44)).Id);
            Assert.Null(Utility.GetListThreadItemByIndex(profile, context, "other"));
            // A topic match needs the cleaned subject, "Budget: Q1" becoming "Budget Q1". It is
            // found 30 days after receipt but not 91 days after, so the search window lies between
            // those two.
            Assert.Equal(item.Id, Utility.GetListThreadItemByTopic(profile, context, "Budget Q1", mail.ReceivedTime.AddDays(30)).Id);
            Assert.Null(Utility.GetListThreadItemByTopic(profile, context, "Budget Q1", mail.ReceivedTime.AddDays(91)));
            // The item's display name holds the mail's original subject.
            Assert.Equal("Budget: Q1", Utility.GetListItemById(profile, context, item.Id.ToString()).DisplayName);
            Assert.Null(Utility.GetListItemById(profile, context, "999"));

            Profile library = Site.NewProfile(true);
            context = Utility.GetSharePointContext(library);
            Lists listService = Utility.GetSharePointListService(library);
            // The document-library path creates a document set for the mail and saves the mail
            // onto it.
            ListItem docSet = Utility.CreateDocumentSet(library, context, listService, mail);
            Utility.UpdateSPItem(library, context, docSet, mail, app, null, true);
            Assert.True(Utility.FindMailItemInSPDocLib(library, context, Utility.GetEmailID(mail)));
            Assert.Equal(docSet.Id, Utility.GetDocLibThreadItemByIndex(library, context, mail.ConversationIndex.Substring(0, 44)).Id);
            Assert.Equal(docSet.Id, Utility.GetDocLibThreadItemByTopic(library, context, "Budget Q1", mail.ReceivedTime).Id);
            // Once the profile names a different content type, the library finders skip the set,
            // so they filter by the profile's content type.
            library.ContentTypeInfo.Id = "0x0101";
            Assert.False(Utility.FindMailItemInSPDocLib(library, context, Utility.GetEmailID(mail)));
            Assert.Null(Utility.GetDocLibThreadItemByTopic(library, context, "Budget Q1", mail.ReceivedTime));

            MailItem rootMail = Site.NewMail("At the root");
            List<FieldInformation> fields = new List<FieldInformation>();
            // With the save flag false, the set itself is not changed; the field list passed in is
            // what the upload carries.
            Utility.UpdateSPItem(library, context, docSet, rootMail, app, fields, false);
            // With SaveToRoot set, the .msg goes to the library root, and the finder still sees it
            // there by its mail ID.
            library.SaveToRoot = true;
            Utility.UploadEmailToDocSet(library, context, Utility.GetSharePointCopyService(library), docSet, rootMail, fields);
            Assert.True(Utility.FindMailItemInSPDocLib(library, context, Utility.GetEmailID(rootMail)));
        }

        [Fact]
        public void WritingMailOntoItem()
        {
            Profile profile = Site.NewProfile(false);
            ClientContext context = Utility.GetSharePointContext(profile);
            ListItem item = Site.AddItem(profile, context, "Thread");
            MailItem first = Site.NewMail("Plans");
            List<FieldInformation> fields = new List<FieldInformation>();
            // The first mail fills an existing item, and fields collects the values written.
            Utility.UpdateSPItem(profile, context, item, first, app, fields, true);

            // The item's stored values are read straight from the server's list.
            Dictionary<string, object> stored = Site.Stored(profile).Items.Single().Values;
            Assert.Equal("Plans", stored["Title"]);
            Assert.Equal("ann@example.com", stored["EmailFrom"]);
            Assert.Equal("example.com", stored["EmailDomain"]);
            Assert.Equal("Ann Lee", stored["EmailSenderName"]);
            Assert.Equal("bob@example.com", stored["EmailTo"]);
            // With no CC recipients, no EmailCc value is written at all.
            Assert.False(stored.ContainsKey("EmailCc"));
            Assert.Equal(first.ReceivedTime, stored[Constant.ReceivedFieldInternalName]);
            Assert.Equal(first.SentOn, stored["EmailSent"]);
            // The thread ID is the 44-character header of the conversation index.
            Assert.Equal(44, ((string)stored[Constant.ThreadIdFieldInternalName]).Length);
            // Each written field is also returned with its display name, type and value text, for
            // example Sent as a DateTime with SentOn.ToString().
            Assert.Contains(fields, f => f.DisplayName == "Sent" && f.Type == FieldType.DateTime && f.Value == first.SentOn.ToString());

            // A reply received an hour later updates the title, puts its own mail ID before the
            // earlier one joined by "; ", and keeps the earlier received time.
            MailItem second = Site.NewMail("Re: Plans");
            second.ReceivedTime = first.ReceivedTime.AddHours(1);
            Utility.UpdateSPItem(profile, context, item, second, app, null, true);
            Assert.Equal("Re: Plans", stored["Title"]);
            Assert.Equal(Utility.GetEmailID(second) + "; " + Utility.GetEmailID(first), stored[Constant.MailIdFieldInternalName]);
            Assert.Equal(first.ReceivedTime, stored[Constant.ReceivedFieldInternalName]);
            // With the save flag false, the item keeps its title.
            Utility.UpdateSPItem(profile, context, item, Site.NewMail("Not saved"), app, null, false);
            Assert.Equal("Re: Plans", stored["Title"]);

            // A sent field that does not exist does not stop the update of an existing item.
            profile.SentFieldInfo.InternalName = "NoSuchDate";
            Utility.UpdateSPItem(profile, context, item, Site.NewMail("Without dates"), app, null, true);
            Assert.Equal("Without dates", stored["Title"]);
            // A new item under the same setting gets its title but no received value.
            ListItem fresh = Site.AddItem(profile, context, "New");
            Utility.UpdateSPItem(profile, context, fresh, Site.NewMail("New without dates"), app, null, true);
            Dictionary<string, object> saved = Site.Stored(profile).Items.Last().Values;
            Assert.Equal("New without dates", saved["Title"]);
            Assert.False(saved.ContainsKey(Constant.ReceivedFieldInternalName));

            // Each merge puts the new body before the old one, with a red "TEST: " span in front
            // of each part, so "two" comes before "one".
            Utility.MergeBodyFieldValue(item, "EmailBody", "<p>one</p>");
            Utility.MergeBodyFieldValue(item, "EmailBody", "<p>two</p>");
            Assert.Equal("<span style='color:red'>TEST: <p>two</p><span style='color:red'>TEST: <p>one</p>", item["EmailBody"]);
            // An item counts as full only when the added text would push the field over its limit,
            // as the 2,000,000-character text does.
            Assert.False(Utility.IsItemFull(item, "EmailBody", "<p>three</p>"));
            Assert.True(Utility.IsItemFull(item, "EmailBody", new string('x', 2000000)));
            // A field with no value yet is not full, while an unknown field name throws.
            Assert.False(Utility.IsItemFull(item, "EmailCc", "<p>three</p>"));
            Assert.Throws<System.Exception>(() => Utility.IsItemFull(item, "Missing", "<p>three</p>"));
        }

        [Fact]
        public void BodyFields()
        {
            Profile profile = Site.NewProfile(false);
            // A Number field is added so the parsed text has to be converted before it is stored.
            Site.Stored(profile).Fields.Add(new SPField { Id = Guid.NewGuid(), InternalName = "EmailPriority", Title = "Priority", Type = "Number" });
            ClientContext context = Utility.GetSharePointContext(profile);
            ListItem item = Site.AddItem(profile, context, "Order");
            MailItem mail = Site.NewMail("Order");
            mail.Body = "Priority: 5\r\nOwner: K\u0001im\r\nDue: 2027-01-31\r\nWhen: soon\r\nCopy: Dan\r\nno label here\r\nEmpty:";
            // Maps body labels to internal field names, including one field that does not exist.
            Dictionary<string, string> map = new Dictionary<string, string> { { "Priority", "EmailPriority" }, { "Owner", "EmailFrom" }, { "Due", "NoSuchField" }, { "When", "EmailSent" }, { "Copy", "EmailCc" } };
            Utility.ParseEmailBody(context, map, mail, item);

            Dictionary<string, object> stored = Site.Stored(profile).Items.Single().Values;
            // "5" is stored as the number 5.0 in the Number field.
            Assert.Equal(5.0, stored["EmailPriority"]);
            Assert.Equal("Kim", stored["EmailFrom"]);
            // "soon" is not a date, so the sent field is left unset.
            Assert.False(stored.ContainsKey("EmailSent"));
            // A label mapped to a missing field writes nothing.
            Assert.False(stored.ContainsKey("NoSuchField"));
            Assert.Equal("Dan", stored["EmailCc"]);
        }

        [Fact]
        public void AttachmentsAndMailFileOnListItem()
        {
            Profile profile = Site.NewProfile(false);
            ClientContext context = Utility.GetSharePointContext(profile);
            Lists listService = Utility.GetSharePointListService(profile);
            ListItem item = Site.AddItem(profile, context, "Files");
            MailItem mail = Site.NewMail("Files: Q1");
            // The logo is referenced by an img tag and the note by a link, so only the note should
            // be uploaded and relinked.
            mail.HTMLBody = "<p><img width=1 src=\"cid:logo@x\" alt=\"\"><a href=\"cid:note@x\">note</a></p>";
            mail.Attachments.Add(new Attachment { FileName = "report?.pdf", Content = Bytes });
            Attachment logo = new Attachment { FileName = "logo.png", Content = Bytes };
            logo.PropertyAccessor.Properties["http://schemas.microsoft.com/mapi/proptag/0x3712001E"] = "logo@x";
            mail.Attachments.Add(logo);
            Attachment note = new Attachment { FileName = "note.txt", Content = Bytes };
            note.PropertyAccessor.Properties["http://schemas.microsoft.com/mapi/proptag/0x3712001E"] = "note@x";
            mail.Attachments.Add(note);

            string body;
            Utility.UploadAttachmentsToListItem(profile, context, listService, item, mail, out body);
            SPItem stored = Site.Stored(profile).Items.Single();
            // The '?' is stripped from the report name, and the inline logo image is not uploaded.
            Assert.Equal(new[] { "report.pdf", "note.txt" }, stored.Attachments.Keys);
            // The cid link to the note becomes its attachment URL under item 1, while the img
            // reference is left as it was.
            Assert.Equal("<p><img width=1 src=\"cid:logo@x\" alt=\"\"><a href=\"" + Site.WebUrl + "/" + profile.SharePointListInfo.ListTitle + "/Attachments/1/note.txt\">note</a></p>", body);

            // With OverWrite on, same-named attachments are replaced, so the count stays at two.
            profile.OverWrite = true;
            Utility.UploadAttachmentsToListItem(profile, context, listService, item, mail, out body);
            Assert.Equal(2, stored.Attachments.Count);
            profile.OverWrite = false;
            // With OverWrite off, each repeat gets an underscore and 32 hex digits added to its
            // name, bringing the count to four.
            Utility.UploadAttachmentsToListItem(profile, context, listService, item, mail, out body);
            Assert.Equal(4, stored.Attachments.Count);
            Assert.Contains(stored.Attachments.Keys, n => System.Text.RegularExpressions.Regex.IsMatch(n, "^note_[0-9a-f]{32}\\.txt$"));

            // The .msg is named from the cleaned subject: "Files: Q1" becomes "Files  Q1.msg", the
            // colon turning into a second space.
            Utility.UploadEmailToListItem(profile, listService, item, mail);
            Assert.Contains("Subject: Files: Q1", Encoding.UTF8.GetString(stored.Attachments["Files  Q1.msg"]));
            Dictionary<string, string> table = Utility.GetListItemAttachmentTable(profile, listService, item);
            // Table keys are lowercase names, and the values are full attachment URLs.
            Assert.Equal(Site.WebUrl + "/" + profile.SharePointListInfo.ListTitle + "/Attachments/1/Files  Q1.msg", table["files  q1.msg"]);
            // A missing local file with a valid item ID returns null, while a blank item ID
            // throws.
            Assert.Null(Utility.UploadFileToItem(profile, listService, "missing-file", "x.txt", "1"));
            Assert.Throws<System.Exception>(() => Utility.UploadFileToItem(profile, listService, "missing-file", "x.txt", " "));
        }

        [Fact]
        public void DocumentSets()
        {
            Profile profile = Site.NewProfile(true);
            ClientContext context = Utility.GetSharePointContext(profile);
            Lists listService = Utility.GetSharePointListService(profile);
            Copy copyService = Utility.GetSharePointCopyService(profile);
            MailItem mail = Site.NewMail("Contract: v2");
            Attachment draft = new Attachment { FileName = "draft.docx", Content = Bytes };
            mail.Attachments.Add(draft);
            Attachment plan = new Attachment { FileName = "plan.pdf", Content = Bytes };
            plan.PropertyAccessor.Properties["http://schemas.microsoft.com/mapi/proptag/0x3712001E"] = "plan1";
            mail.Attachments.Add(plan);
            mail.HTMLBody = "<p>See <a href=\"cid:plan1\">the plan</a></p>";

            // The document set is a folder with its own content type ID, named from the cleaned
            // subject.
            ListItem docSet = Utility.CreateDocumentSet(profile, context, listService, mail);
            SPList stored = Site.Stored(profile);
            SPItem folder = stored.Items.Single();
            Assert.True(folder.IsFolder);
            Assert.Equal("Contract  v2", docSet.DisplayName);
            Assert.Equal("0x0120D520", folder.Values["ContentTypeId"]);
            // Its last-refresh value is set about a day ahead, checked within a 23-to-25-hour
            // window.
            Assert.InRange((DateTime)folder.Values[Constant.LastRefreshFieldName], DateTime.Now.AddHours(23), DateTime.Now.AddHours(25));
            // Creating a set with the same name again adds an underscore and 32 hex digits.
            Assert.Matches("^Contract  v2_[0-9a-f]{32}$", Utility.CreateDocumentSet(profile, context, listService, mail).DisplayName);

            List<FieldInformation> fields = new List<FieldInformation>();
            Utility.UpdateSPItem(profile, context, docSet, mail, app, fields, true);
            string body;
            Utility.UploadAttachmentsToDocSet(profile, context, copyService, docSet, mail, out body, fields);
            Utility.UploadEmailToDocSet(profile, context, copyService, docSet, mail, fields);
            string folderUrl = stored.Url + "/Contract  v2";
            // Attachments come before the .msg inside the set's folder, in attachment order.
            Assert.Equal(new[] { "draft.docx", "plan.pdf", "Contract  v2.msg" }, stored.Items.Where(i => i.Folder == folderUrl).Select(i => i.Name));
            // The cid link becomes an absolute URL with spaces encoded as %20.
            Assert.Equal("<p>See <a href=\"http://127.0.0.1" + folderUrl.Replace(" ", "%20") + "/plan.pdf\">the plan</a></p>", body);
            SPItem mailFile = stored.Items.Single(i => i.Name == "Contract  v2.msg");
            // The .msg file carries the mail ID and the received time as its own values.
            Assert.Equal(Utility.GetEmailID(mail), mailFile.Values[Constant.MailIdFieldInternalName]);
            Assert.Equal(mail.ReceivedTime, mailFile.Values[Constant.ReceivedFieldInternalName]);

            // A second upload into the same set gets a suffixed name, so exactly one suffixed copy
            // exists.
            Utility.UploadEmailToDocSet(profile, context, copyService, docSet, mail, null);
            Assert.Single(stored.Items, i => i.Folder == folderUrl && i.Name.StartsWith("Contract  v2_"));
            profile.SaveToRoot = true;
            // Two uploads with SaveToRoot set leave one plain and one suffixed .msg at the library
            // root.
            Utility.UploadEmailToDocSet(profile, context, copyService, docSet, mail, null);
            Utility.UploadEmailToDocSet(profile, context, copyService, docSet, mail, null);
            Assert.Single(stored.Items, i => i.Folder == stored.Url && i.Name == "Contract  v2.msg");
            Assert.Single(stored.Items, i => i.Folder == stored.Url && i.IsFile && i.Name.StartsWith("Contract  v2_"));

            profile.SaveToRoot = false;
            // With the set's folder gone from the list, the copy reports DestinationInvalid, which
            // surfaces in the thrown exception's message.
            stored.Items.Remove(folder);
            System.Exception missing = Assert.ThrowsAny<System.Exception>(() => Utility.UploadAttachmentsToDocSet(profile, context, copyService, docSet, mail, out body, null));
            Assert.Contains("DestinationInvalid", missing.Message);
        }
    }
}
