/*
 * Checks the add-in helpers that need no SharePoint site. These cover the logger and its daily
 * files, profile copying and cloning, the settings dialog, file-name and mail-text rules, and
 * Outlook folder lookup with the received-date filter. They also cover sender, recipient and
 * message identities, header HTML, and the message boxes and browser launch. Outlook objects are
 * built in memory and wired together by setting their properties, so each test controls what the
 * helpers read. Logger is static and its files are shared across tests, so the logged text carries
 * a fresh GUID to keep Contains and DoesNotContain from matching lines from other runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Lorrevo.EmailSync;
using Microsoft.Office.Interop.Outlook;
using Xunit;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace Lorrevo.EmailSync.Tests
{
    /// <summary>
    /// The jobs that need no SharePoint server.
    /// </summary>
    public class LocalJobTests
    {
        /// <summary>
        /// Property key under which these tests store SMTP addresses on address entries and
        /// recipients, for GetSenderSMTPAddress and BuildEmailHeaders to read back.
        /// </summary>
        const string SmtpProperty = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";

        [Fact]
        public void Logging()
        {
            // The GUID suffix makes each string unique, so a match in today's shared log can only
            // come from this run.
            string info = "info " + Guid.NewGuid(), verbose = "verbose " + Guid.NewGuid(), error = "error " + Guid.NewGuid(), shown = "shown " + Guid.NewGuid();
            // With verbose logging off, only the info and error lines should reach the file; the
            // verbose one is dropped.
            Logger.VerboseLogging = false;
            Logger.LogInfo(info);
            Logger.LogVerbose(verbose);
            Logger.LogError(error);
            // Turning verbose logging on lets the next verbose message through, and the file
            // writes it with the same "Info:  " prefix as an info line.
            Logger.VerboseLogging = true;
            Logger.LogVerbose(shown);
            // Reset to off so later tests see the default level.
            Logger.VerboseLogging = false;

            // The log is named after today's date, for example 2026-01-02.log. Backslashes become
            // slashes so Path.GetFileName still finds the name on a platform whose separator is
            // '/'.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd") + ".log", Path.GetFileName(Logger.LogFilePath.Replace('\\', '/')));
            // Errors go to both files, while info lines go only to the main log, as the last two
            // asserts below check.
            string log = Site.LogText(Logger.LogFilePath), errors = Site.LogText(Logger.ErrorFilePath);
            Assert.Contains("Info:  " + info, log);
            Assert.Contains("Error: " + error, log);
            Assert.Contains("Info:  " + shown, log);
            Assert.DoesNotContain(verbose, log);
            Assert.Contains("Error: " + error, errors);
            Assert.DoesNotContain(info, errors);

            // A fresh application domain starts the log anew, which removes logs older than 30 days.
            string old = Logger.LogFolderPath + @"\2000-01-01.log";
            // The file is backdated 31 days, one day past the 30-day window, so the cleanup has to
            // remove it.
            File.WriteAllText(old, "old");
            File.SetCreationTime(old, DateTime.Now.AddDays(-31));
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
            // A new domain with the same setup reruns Logger's static start-up against the same
            // log folder, which is what triggers the cleanup.
            AppDomain domain = AppDomain.CreateDomain("Logger", null, AppDomain.CurrentDomain.SetupInformation);
            // DoCallBack takes no arguments, so the text crosses into the child domain through
            // domain data.
            domain.SetData("text", info);
            domain.DoCallBack(LogAndClose);
            // Unloading before the asserts makes the child's logging finish first.
            AppDomain.Unload(domain);
            Assert.False(File.Exists(old));
            log = Site.LogText(Logger.LogFilePath);
            // Only the line written before Close appears; after Close, LogInfo writes nothing.
            Assert.Contains(info + " before Close", log);
            Assert.DoesNotContain(info + " after Close", log);
        }

        /// <summary>
        /// Runs inside the child domain, reading its text from the data the parent set.
        /// </summary>
        static void LogAndClose()
        {
            string text = (string)AppDomain.CurrentDomain.GetData("text");
            Logger.LogInfo(text + " before Close");
            Logger.Close();
            Logger.LogInfo(text + " after Close");
        }

        [Fact]
        public void Profiles()
        {
            // Fills flat values and the nested info objects, so the copy and clone below can be
            // checked on both.
            Profile s = new Profile { SharePointWebUrl = "http://a/b", MergeByThread = true, TemplateID = 7, Password = "p" };
            s.SubjectFieldInfo.InternalName = "Title";
            s.SharePointListInfo.ListId = Guid.NewGuid();
            s.OutlookSentFolderInfo.EntryID = "sent";
            Profile t = new Profile();
            // Every new Profile draws its own ID, so the copy below has to overwrite it.
            Assert.NotEqual(s.ID, t.ID);
            // The default schedule is one minute, and ScheduleText shows it in hh:mm:ss form.
            Assert.Equal(TimeSpan.FromMinutes(1).Ticks, t.ScheduleTicks);
            Assert.Equal("00:01:00", t.ScheduleText);
            FieldInfo ownSubject = t.SubjectFieldInfo;

            // Copy writes into t's existing nested objects instead of replacing them, as the
            // Assert.Same below shows, and it copies the ID too.
            Profile.Copy(s, t);

            Assert.Same(ownSubject, t.SubjectFieldInfo);
            Assert.Equal(s.ID, t.ID);
            Assert.Equal("Title", t.SubjectFieldInfo.InternalName);
            Assert.Equal(s.SharePointListInfo.ListId, t.SharePointListInfo.ListId);
            Assert.Equal("sent", t.OutlookSentFolderInfo.EntryID);
            Assert.True(t.MergeByThread);
            Assert.Equal(7u, t.TemplateID);

            // The clone has to match on the ID and on values inside the nested objects.
            Profile clone = Utility.DeepClone(s);
            Assert.Equal(s.ID, clone.ID);
            Assert.Equal("Title", clone.SubjectFieldInfo.InternalName);
            Assert.Equal(s.SharePointListInfo.ListId, clone.SharePointListInfo.ListId);
        }

        [Fact]
        public void SettingsDialog()
        {
            // The dialog's single checkbox mirrors NotPromptOnStart, so it starts checked.
            Account account = new Account { NotPromptOnStart = true };
            using (SettingsForm form = new SettingsForm(account))
            {
                CheckBox box = form.Controls.OfType<CheckBox>().Single();
                Assert.True(box.Checked);
                // Site.Answer runs the dialog and hands the open form to the second delegate.
                // Unchecking and then cancelling must leave the account untouched.
                DialogResult result = Site.Answer(() => form.ShowDialog(), f =>
                {
                    box.Checked = false;
                    f.Controls.OfType<Button>().Single(b => b.DialogResult == DialogResult.Cancel).PerformClick();
                });
                Assert.Equal(DialogResult.Cancel, result);
                Assert.True(account.NotPromptOnStart);

                // The same form is shown again; this time OK writes the unchecked box back, so
                // NotPromptOnStart becomes false.
                result = Site.Answer(() => form.ShowDialog(), f =>
                {
                    box.Checked = false;
                    f.Controls.OfType<Button>().Single(b => b.DialogResult == DialogResult.OK).PerformClick();
                });
                Assert.Equal(DialogResult.OK, result);
                Assert.False(account.NotPromptOnStart);
            }
        }

        [Fact]
        public void Names()
        {
            // Illegal characters are mapped rather than dropped: '<' and '>' become parentheses,
            // braces become brackets, and ':' and '|' become spaces.
            Assert.Equal("a(b)[c] d e.txt", Utility.SanitizeFileName("a<b>{c}:d|e.txt"));
            // Input is trimmed and dots before the last one become spaces, so only the extension
            // dot stays.
            Assert.Equal("report v2 final.docx", Utility.SanitizeFileName(" report.v2.final.docx "));
            // A 100-character name plus ".txt" is cut to 76 characters plus ".txt", 80 characters
            // in all.
            Assert.Equal(new string('x', 76) + ".txt", Utility.SanitizeFileName(new string('x', 100) + ".txt"));
            // The extension is shortened too, from "verylongextension" to "verylonge", when the
            // name is long.
            Assert.Equal("abc.verylonge", Utility.SanitizeFileName("abc.verylongextension", 80));
            Assert.Equal(string.Empty, Utility.SanitizeFileName(string.Empty));
            Assert.False(Utility.IsLegalCharInFileName('?'));
            // Non-ASCII letters such as 'é' count as legal.
            Assert.True(Utility.IsLegalCharInFileName('é'));

            // A unique name is the base, an underscore, 32 lowercase hex digits and then the
            // extension.
            Assert.Matches("^name_[0-9a-f]{32}\\.msg$", Utility.CreateUniqueFileName("name", ".msg"));
            // A 120-character base name still yields 128 characters, so the base part is shortened
            // to fit.
            Assert.Equal(95 + 33, Utility.CreateUniqueFileName(new string('n', 120), ".msg").Length);
            // A whitespace-only name leaves just the 32 hex digits, with no leading underscore.
            Assert.Matches("^[0-9a-f]{32}$", Utility.CreateUniqueDocSetName(" "));
            Assert.Matches("^Set_[0-9a-f]{32}$", Utility.CreateUniqueDocSetName(" Set "));
            // A 100-character name keeps 90 characters, plus an underscore and 32 hex digits, 123
            // in all.
            Assert.Equal(90 + 33, Utility.CreateUniqueDocSetName(new string('s', 100)).Length);
        }

        [Fact]
        public void MailText()
        {
            string index = new string('a', 44);
            // Only the first 44 characters of a thread index are kept as its header.
            Assert.Equal(index, Utility.ExtractHeaderFromThreadIndex(index + "bbbb"));
            Assert.Equal("abc", Utility.ExtractHeaderFromThreadIndex(" abc "));
            // Punctuation is removed and spaces are kept, so "Re: Hello, world!" becomes "Re Hello
            // world".
            Assert.Equal("Re Hello world", Utility.RemoveNonLetterAndTruncate("Re: Hello, world!"));
            // Cleaned text is capped at 255 characters.
            Assert.Equal(255, Utility.RemoveNonLetterAndTruncate(new string('w', 300)).Length);
            // The domain is whatever follows '@' after trimming; with no '@' the result is empty.
            Assert.Equal("example.com", Utility.GetFromDomain(" ann@example.com "));
            Assert.Equal(string.Empty, Utility.GetFromDomain("ann"));
            // Bodies are capped at 2,000,000 characters, and shorter ones come back unchanged.
            Assert.Equal(2000000, Utility.TruncateBody(new string('b', 2000001)).Length);
            Assert.Equal("short", Utility.TruncateBody("short"));
            // A content ID counts only when an img tag references it; an anchor link or a null
            // body does not.
            Assert.True(Utility.IsVmlIimage("<p><img width=1 src=\"cid:img1@x\" alt=\"\"></p>", "img1@x"));
            Assert.False(Utility.IsVmlIimage("<a href=\"cid:img1@x\">file</a>", "img1@x"));
            Assert.False(Utility.IsVmlIimage(null, "img1@x"));
            // The date parts are written as given, with a trailing Z.
            Assert.Equal("2026-01-02T03:04:05Z", Utility.CreateISO8601DateTimeFromSystemDateTime(new DateTime(2026, 1, 2, 3, 4, 5)));
            Assert.True(Utility.IsNullOrTrimEmpty(" \t"));
            Assert.False(Utility.IsNullOrTrimEmpty(" a "));
        }

        [Fact]
        public void FoldersAndFilter()
        {
            // Folders are found by matching both EntryID and StoreID in the session's folder list.
            Application app = new Application();
            Folder inbox = new Folder { EntryID = "in", StoreID = "store" };
            Folder sent = new Folder { EntryID = "sent", StoreID = "store" };
            app.Session.Folders.Add(inbox);
            app.Session.Folders.Add(sent);
            Profile profile = new Profile();
            // A null Application throws, while a profile with no folder IDs set returns null.
            Assert.Throws<System.Exception>(() => Utility.GetOutlookFolder(profile, null));
            Assert.Null(Utility.GetOutlookFolder(profile, app));
            profile.OutlookFolderInfo.EntryID = "in";
            profile.OutlookFolderInfo.StoreID = "store";
            profile.OutlookSentFolderInfo.EntryID = "sent";
            profile.OutlookSentFolderInfo.StoreID = "store";
            Assert.Same(inbox, Utility.GetOutlookFolder(profile, app));
            Assert.Same(sent, Utility.GetOutlookSentFolder(profile, app));

            // The filter has the form [Received]>'date', with the date in the short "g" format,
            // which drops seconds.
            string filter = "[" + Constant.OlReceived + "]>'{0}'";
            DateTime since = new DateTime(2026, 3, 4, 5, 6, 0);
            Assert.Equal(string.Format(filter, since.ToString("g")), Utility.BuildOutlookFilter(profile, since));
            // With no since value and no last-sync file, the cut-off is yesterday's midnight minus
            // five minutes. A run on 2026-03-05 gives 2026-03-03 23:55.
            Assert.Equal(string.Format(filter, DateTime.Now.AddDays(-1).Date.AddMinutes(-5).ToString("g")), Utility.BuildOutlookFilter(profile, null));

            // Each profile's last-sync time is kept in a file under the user's local app data, in
            // a folder named by the profile ID.
            string folder = System.Windows.Forms.Application.LocalUserAppDataPath + @"\" + profile.ID;
            Directory.CreateDirectory(folder);
            DateTime lastSync = DateTime.Now.AddHours(-2);
            File.WriteAllText(folder + @"\" + Constant.LastSyncFileName, lastSync.ToString("o"));
            // A sync two hours ago gives that time minus five minutes as the cut-off.
            Assert.Equal(string.Format(filter, lastSync.AddMinutes(-5).ToString("g")), Utility.BuildOutlookFilter(profile, null));
            File.WriteAllText(folder + @"\" + Constant.LastSyncFileName, DateTime.Now.AddDays(-45).ToString("o"));
            // A last sync older than 30 days is clamped to midnight 30 days ago, minus five
            // minutes.
            Assert.Equal(string.Format(filter, DateTime.Now.AddDays(-30).Date.AddMinutes(-5).ToString("g")), Utility.BuildOutlookFilter(profile, null));
            File.WriteAllText(folder + @"\" + Constant.LastSyncFileName, "not a date");
            // Text that does not parse as a date gives no last-sync time instead of an error.
            Assert.Null(Utility.GetProfileLastSync(profile));
        }

        [Fact]
        public void MailIdentities()
        {
            // Property key the Exchange path reads the sender's entry ID bytes from.
            const string SenderEntryId = "http://schemas.microsoft.com/mapi/proptag/0x0C190102";
            Application app = new Application();
            MailItem mail = Site.NewMail("Ids");
            Assert.Equal("ann@example.com", Utility.GetSenderSMTPAddress(mail, app));
            // Without an Application, no address can be looked up, so the result is null.
            Assert.Null(Utility.GetSenderSMTPAddress(mail, null));

            mail.SenderEmailType = "EX";
            // The bytes 0x0A and 0xBC are looked up as the hex string "0ABC", matching the entry
            // added next.
            mail.PropertyAccessor.Properties[SenderEntryId] = new byte[] { 0x0A, 0xBC };
            AddressEntry entry = new AddressEntry { ID = "0ABC", AddressEntryUserType = OlAddressEntryUserType.olExchangeUserAddressEntry };
            app.Session.AddressEntries.Add(entry);
            // An Exchange-user entry with no ExchangeUser attached yields null.
            Assert.Null(Utility.GetSenderSMTPAddress(mail, app));
            entry.ExchangeUser = new ExchangeUser { PrimarySmtpAddress = "ann@corp.example.com" };
            Assert.Equal("ann@corp.example.com", Utility.GetSenderSMTPAddress(mail, app));
            entry.AddressEntryUserType = OlAddressEntryUserType.olSmtpAddressEntry;
            entry.PropertyAccessor.Properties[SmtpProperty] = "ann@smtp.example.com";
            // An SMTP-type entry reads its address from SmtpProperty instead.
            Assert.Equal("ann@smtp.example.com", Utility.GetSenderSMTPAddress(mail, app));
            entry.ID = "other";
            // Once no entry has the sender's ID, the lookup returns null.
            Assert.Null(Utility.GetSenderSMTPAddress(mail, app));

            Recipient recipient = mail.Recipients[0];
            Assert.Equal("bob@example.com", Utility.GetRecipientSMTPAddress(recipient));
            recipient.Resolved = false;
            // An unresolved recipient gives no address.
            Assert.Null(Utility.GetRecipientSMTPAddress(recipient));

            mail.PropertyAccessor.Properties[Constant.PrInternetMessageId] = " <id-1@example.com> ";
            // The message ID is trimmed and loses its angle brackets.
            Assert.Equal("id-1@example.com", Utility.GetEmailID(mail));
            mail.PropertyAccessor.Properties[Constant.PrInternetMessageId] = string.Empty;
            // An empty message ID falls back to the SentOn ticks as text; a missing property gives
            // null.
            Assert.Equal(mail.SentOn.Ticks.ToString(), Utility.GetEmailID(mail));
            mail.PropertyAccessor.Properties.Remove(Constant.PrInternetMessageId);
            Assert.Null(Utility.GetEmailID(mail));

            Attachment attachment = new Attachment { FileName = "a.png" };
            // An attachment with no content-ID property returns null.
            Assert.Null(Utility.GetAttachmentContentID(attachment));
            attachment.PropertyAccessor.Properties["http://schemas.microsoft.com/mapi/proptag/0x3712001E"] = "img1@x";
            Assert.Equal("img1@x", Utility.GetAttachmentContentID(attachment));
        }

        [Fact]
        public void HeaderHtml()
        {
            MailItem mail = Site.NewMail("Plans");
            // A second To recipient and a BCC recipient are added, so the header lists can be
            // checked for joining and for the blind-copy line.
            Recipient second = new Recipient { Type = (int)OlMailRecipientType.olTo, Resolved = true };
            second.PropertyAccessor.Properties[SmtpProperty] = "cy@example.com";
            mail.Recipients.Add(second);
            Recipient bcc = new Recipient { Type = (int)OlMailRecipientType.olBCC, Resolved = true };
            bcc.PropertyAccessor.Properties[SmtpProperty] = "dee@example.com";
            mail.Recipients.Add(bcc);

            string headers = Utility.BuildEmailHeaders(mail, new Application());
            Assert.Contains("From: Ann Lee [mailto:ann@example.com]", headers);
            Assert.Contains("Sent: " + mail.SentOn.ToString("f"), headers);
            // To addresses are joined with "; " and followed by three spaces before the closing
            // span.
            Assert.Contains("To: bob@example.com; cy@example.com   </span>", headers);
            // With no CC recipients, the Cc line is left out entirely.
            Assert.DoesNotContain("Cc:", headers);
            Assert.Contains("Bcc: dee@example.com   </span>", headers);
            Assert.Contains("Subject: Plans</span>", headers);
            // A null mail gives null headers.
            Assert.Null(Utility.BuildEmailHeaders(null, new Application()));

            // The body is the header HTML followed by the given HTML, wrapped in one div.
            Assert.Equal("<div>" + headers + "<p>Body</p></div>", Utility.BuildEmailBody(mail, new Application(), "<p>Body</p>"));
        }

        [Fact]
        public void MessagesAndHelp()
        {
            string message = "message " + Guid.NewGuid();
            // Each box is closed by pressing its last button, which returns Cancel.
            Action<Form> cancel = f => f.Controls.OfType<Button>().Last().PerformClick();
            Assert.Equal(DialogResult.Cancel, Site.Answer(() => Utility.ShowError("failed " + message), cancel));
            Assert.Equal(DialogResult.Cancel, Site.Answer(() => Utility.ShowError(new InvalidOperationException("thrown " + message)), cancel));
            Assert.Equal(DialogResult.Cancel, Site.Answer(() => Utility.ShowWarning("warned " + message), cancel));
            Assert.Equal(DialogResult.Cancel, Site.Answer(() => Utility.ShowQuestion("asked " + message), cancel));
            Assert.Equal(DialogResult.Cancel, Site.Answer(() => Utility.ShowInfo("told " + message), cancel));
            // Errors, exceptions and warnings are copied to the error log, while questions and
            // info messages are not.
            string errors = Site.LogText(Logger.ErrorFilePath);
            Assert.Contains("Error: failed " + message, errors);
            Assert.Contains("Error: thrown " + message, errors);
            Assert.Contains("Error: warned " + message, errors);
            Assert.DoesNotContain("asked " + message, errors);
            Assert.DoesNotContain("told " + message, errors);

            // Temp file whose path is passed through IEXPLORE_LOG; the launched program records
            // the URL it was given there.
            string visited = Path.GetTempFileName();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("IEXPLORE_LOG", visited);
            // A directory five levels above the test binaries is put first on PATH, joined with
            // ':', so the browser StartBrowser launches is found there.
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/browser")) + ":" + path);
            System.Diagnostics.Process browser = null;
            Utility.StartBrowser(ref browser, "http://127.0.0.1:8383/help");
            // PATH is restored right after the launch so later tests resolve programs normally.
            Environment.SetEnvironmentVariable("PATH", path);
            // The browser runs as a separate process, so the test polls up to 50 times at 100 ms,
            // about 5 seconds, for the URL to appear.
            for (int i = 0; i < 50 && Site.LogText(visited).Length == 0; i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.Equal("http://127.0.0.1:8383/help", Site.LogText(visited).Trim());
        }
    }
}
