/*
 * Builds the fixtures the email sync tests use against an in-process SharePoint server loaded from
 * site.xml. NewProfile adds a list straight into the server's stored web, then points a Profile at
 * it and creates the email fields through the client library. Stored reads that server-side list
 * back for checks, and AddItem writes items through a client context. NewMail builds a mail with
 * one resolved To recipient, Answer drives a window that a call opens, and LogText reads a log
 * file. Tests share the server and a list counter, and the assembly attribute below turns off
 * parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Lorrevo.EmailSync;
using Microsoft.Office.Interop.Outlook;
using Microsoft.SharePoint.Client;
using SharePointServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorrevo.EmailSync.Tests
{
    /// <summary>
    /// The stand-in SharePoint server started in the test process, and what the tests build on it.
    /// </summary>
    internal static class Site
    {
        /// <summary>
        /// Each profile gets this as both its site URL and its web URL.
        /// </summary>
        internal const string WebUrl = "http://127.0.0.1:8383/sites/mail";
        /// <summary>
        /// Started once, on first use of the class; every test shares it, so lists added by one
        /// test stay for the rest of the run.
        /// </summary>
        internal static readonly Server Server = Server.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml"));
        /// <summary>
        /// Pre-incremented, so titles run Test1, Test2 and so on; the counter is not locked, which
        /// the serial test runs allow.
        /// </summary>
        private static int listCount;

        /// <summary>
        /// Adds a new list (or document library) to the stored web and makes a profile for it, with
        /// the email fields created through the library.
        /// </summary>
        internal static Profile NewProfile(bool library)
        {
            // Lists always go into the first web of the first site, written directly rather than
            // through the client library.
            SPWeb web = Server.Sites[0].Webs[0];
            string title = "Test" + ++listCount;
            SPList list = new SPList { Id = Guid.NewGuid(), Title = title, Url = web.Url + "/" + title };
            list.ContentTypes.AddRange(library ? new[] { "0x0101", "0x0120D520" } : new[] { "0x01" });
            list.Fields.Add(new SPField { Id = Guid.NewGuid(), InternalName = "ID", Title = "ID", Type = "Counter" });
            list.Fields.Add(new SPField { Id = Guid.NewGuid(), InternalName = "Title", Title = "Title", Type = "Text" });
            list.Fields.Add(new SPField { Id = Guid.NewGuid(), InternalName = "ContentTypeId", Title = "Content Type ID", Type = "ContentTypeId" });
            // The last-refresh field is added server-side up front; the email fields below are
            // created through the library instead.
            list.Fields.Add(new SPField { Id = Guid.NewGuid(), InternalName = Constant.LastRefreshFieldName, Title = "Last Refresh", Type = "DateTime" });
            web.Lists.Add(list);

            Profile profile = new Profile { SharePointSiteUrl = WebUrl, SharePointWebUrl = WebUrl, SaveSubject = true, SaveFrom = true, SaveTo = true, SaveCc = true, SaveBcc = true };
            profile.SharePointListInfo.WebId = web.Id;
            profile.SharePointListInfo.ListId = list.Id;
            profile.SharePointListInfo.ListTitle = title;
            profile.ContentTypeInfo.Id = "0x0120D520";
            // Makes the per-profile folder, named after profile.ID, under the local app data path.
            Directory.CreateDirectory(System.Windows.Forms.Application.LocalUserAppDataPath + @"\" + profile.ID);

            // Built from the profile, so it must come after the list and web IDs are set.
            ClientContext context = Utility.GetSharePointContext(profile);
            // Each call creates a field on the server with three "TRUE" flags, then keeps only its
            // internal name and title.
            Func<string, string, FieldInfo> text = (name, internalName) => Info(Utility.CreateTextField(context, web.Id, list.Id, name, internalName, "TRUE", "TRUE", "TRUE"));
            Func<string, string, FieldInfo> date = (name, internalName) => Info(Utility.CreateDateTimeField(context, web.Id, list.Id, name, internalName, "TRUE", "TRUE", "TRUE"));
            // Subject reuses the list's existing Title field rather than creating a new one.
            profile.SubjectFieldInfo = Info(Utility.GetFieldByInternalName(context, web.Id, list.Id, "Title"));
            profile.FromFieldInfo = text("From", "EmailFrom");
            profile.ToFieldInfo = text("To", "EmailTo");
            profile.CcFieldInfo = text("Cc", "EmailCc");
            profile.BccFieldInfo = text("Bcc", "EmailBcc");
            profile.DomainFieldInfo = text("Domain", "EmailDomain");
            profile.SenderNameFieldInfo = text("Sender", "EmailSenderName");
            profile.EmailIdFieldInfo = text("Mail ID", Constant.MailIdFieldInternalName);
            profile.ThreadIdFieldInfo = text("Thread ID", Constant.ThreadIdFieldInternalName);
            profile.ThreadTopicFieldInfo = text("Thread Topic", Constant.ThreadTopicFieldInternalName);
            profile.ReceivedFieldInfo = date("Received", Constant.ReceivedFieldInternalName);
            profile.SentFieldInfo = date("Sent", "EmailSent");
            profile.BodyFieldInfo = Info(Utility.CreateNoteField(context, web.Id, list.Id, "Body", "EmailBody", "TRUE", "TRUE", "TRUE", true));
            return profile;
        }

        internal static SPList Stored(Profile profile)
        {
            // Searches every site and web; Single throws if no list, or more than one, has the
            // profile's list ID.
            return Server.Sites.SelectMany(s => s.Webs).SelectMany(w => w.Lists).Single(l => l.Id == profile.SharePointListInfo.ListId);
        }

        /// <summary>
        /// Adds an item to the profile's list through the client library.
        /// </summary>
        internal static ListItem AddItem(Profile profile, ClientContext context, string title)
        {
            List list = context.Site.OpenWebById(profile.SharePointListInfo.WebId).Lists.GetById(profile.SharePointListInfo.ListId);
            ListItem item = list.AddItem(new ListItemCreationInformation());
            item["Title"] = title;
            item.Update();
            // Nothing reaches the server until this runs; the item returned holds the values set
            // here.
            context.ExecuteQuery();
            return item;
        }

        internal static MailItem NewMail(string subject)
        {
            MailItem mail = new MailItem { Subject = subject, SenderName = "Ann Lee", SenderEmailType = "SMTP", SenderEmailAddress = "ann@example.com", Body = "Hello", HTMLBody = "<p>Hello</p>" };
            mail.SentOn = new DateTime(2026, 12, 17, 9, 30, 0);
            mail.ReceivedTime = new DateTime(2026, 12, 17, 9, 31, 0);
            mail.ConversationTopic = subject;
            // Two 32-digit hex GUIDs give a 64-character index, new on every call.
            mail.ConversationIndex = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            // A fresh message ID, in angle brackets, for every mail.
            mail.PropertyAccessor.Properties[Constant.PrInternetMessageId] = "<" + Guid.NewGuid().ToString("N") + "@example.com>";
            Recipient to = new Recipient { Name = "Bob", Type = (int)OlMailRecipientType.olTo, Resolved = true };
            // The recipient's address is set only through its property accessor.
            to.PropertyAccessor.Properties["http://schemas.microsoft.com/mapi/proptag/0x39FE001E"] = "bob@example.com";
            mail.Recipients.Add(to);
            return mail;
        }

        internal static FieldInfo Info(Field field)
        {
            return new FieldInfo { InternalName = field.InternalName, Title = field.Title };
        }

        /// <summary>
        /// Runs show, and answers the first window that it opens.
        /// </summary>
        internal static T Answer<T>(Func<T> show, Action<Form> answer)
        {
            // This is the Windows Forms timer, so Tick fires only while a message loop runs on
            // this thread, such as a modal dialog opened by show; it polls every 200 ms.
            using (Timer timer = new Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    // The last visible form is taken as the newest; if none has opened, the next
                    // tick tries again until show returns.
                    Form form = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                    if (form != null)
                    {
                        // Stopped before answering so a later tick cannot answer the same form
                        // twice.
                        timer.Stop();
                        answer(form);
                    }
                };
                timer.Start();
                return show();
            }
        }

        internal static string LogText(string path)
        {
            // FileShare.ReadWrite lets the log be read while a writer still holds it open;
            // FileMode.Open throws if the file does not exist.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
