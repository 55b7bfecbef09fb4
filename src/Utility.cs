/*
 * Static helpers that move Outlook mail into SharePoint. They read mail, folders and addresses
 * through the Outlook interop model, then store each message either as a list item with
 * attachments or as a document set folder holding the .msg file and its attachments. SharePoint is
 * reached three ways: a ClientContext for queries and field edits, the Lists web service for item
 * attachments and batch updates, and the Copy web service for placing files with metadata. The
 * factory methods at the end build all three from a Profile. The field setters can append matching
 * FieldInformation entries to a shared list, which UploadFileToDocSet later hands to the Copy
 * service as file metadata. Local copies of attachments and messages are written to a per-profile
 * folder under the user's local application data path and deleted after each upload attempt.
 */
namespace Lorrevo.EmailSync
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using System.Diagnostics;
    using System;
    using System.Web.Services;
    using System.ServiceModel;
    using Microsoft.SharePoint.Client;
    using Microsoft.Office.Interop.Outlook;
    using System.Text;
    using Application = Microsoft.Office.Interop.Outlook.Application;
    using Attachment = Microsoft.Office.Interop.Outlook.Attachment;
    using Exception = System.Exception;
    using File = System.IO.File;

    public static partial class Utility
    {
        /// <summary>
        /// Both MAPI property tags are passed as schema names to PropertyAccessor.GetProperty.
        /// PR_ATTACH_CONTENT_ID is read from attachments. PR_SMTP_ADDRESS is read from recipients
        /// and from sender entries that are not Exchange users.
        /// </summary>
        const string PR_ATTACH_CONTENT_ID = "http://schemas.microsoft.com/mapi/proptag/0x3712001E";
        const string PR_SMTP_ADDRESS = @"http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
        /// <summary>
        /// TruncateBody cuts a body to this length, and IsItemFull compares the combined stored and
        /// new body length against it.
        /// </summary>
        const int MaxEmailSize = 2000000; //Maximum number of characters of an email body

        /// <summary>
        /// Lookup indexed by character code for codes 0 to 159; SanitizeFileName keeps a character
        /// when its entry is true. Codes of 160 and above never reach the array because
        /// IsLegalCharInFileName accepts them first, so 160 entries are enough.
        /// </summary>
        private static bool[] s_LegalFileNameChars = {
            false, false, false, false, false, false, false, false, false, false, // 0 - 9
            false, false, false, false, false, false, false, false, false, false, // 10 - 19
            false, false, false, false, false, false, false, false, false, false, // 20 - 29
            false, false, true,  true,  false, false, true,  false, false, true,  // 30 - 39
            true,  true,  false, true,  true,  true,  true,  false, true,  true,  // 40 - 49
            true,  true,  true,  true,  true,  true,  true,  true,  false, true,  // 50 - 59
            false, true,  false, false, true,  true,  true,  true,  true,  true,  // 60 - 69
            true,  true,  true,  true,  true,  true,  true,  true,  true,  true,  // 70 - 79
            true,  true,  true,  true,  true,  true,  true,  true,  true,  true,  // 80 - 89
            true,  true,  false, true,  true,  true,  true,  true,  true,  true,  // 90 - 99
            true,  true,  true,  true,  true,  true,  true,  true,  true,  true,  // 100 - 109
            true,  true,  true,  true,  true,  true,  true,  true,  true,  true,  // 110 - 119
            true,  true,  true,  true,  false, true,  true,  false, false, false, // 120 - 129
            false, false, false, false, false, false, false, false, false, false, // 130 - 139
            false, false, false, false, false, false, false, false, false, false, // 140 - 149
            false, false, false, false, false, false, false, false, false, false  // 150 - 159
        };

        /// <summary>
        /// Any character with code 160 or above is accepted without touching the table. The
        /// short-circuit also keeps lower codes inside the array bounds, since the table has
        /// exactly 160 entries.
        /// </summary>
        public static bool IsLegalCharInFileName(char ch)
        {
            return ch >= 160 || s_LegalFileNameChars[ch];
        }


        /// <summary>
        /// Applies the default limit of 80 characters, extension included.
        /// </summary>
        public static string SanitizeFileName(string name)
        {
            return SanitizeFileName(name, 80);
        }

        /// <summary>
        /// Cleans a full file name in stages. First the whole name has angle brackets and braces
        /// turned into parentheses and square brackets, and every character the table rejects
        /// turned into a space. Next the stem is cleaned again with dots also turned into spaces.
        /// Last, stem and extension are joined within maxSize. Null or blank names are returned as
        /// they are, so callers can get null back.
        /// </summary>
        public static string SanitizeFileName(string name, int maxSize)
        {
            try
            {
                if (IsNullOrTrimEmpty(name))
                {
                    return name;
                }

                StringBuilder builder = new StringBuilder(name.Length);

                // The four bracket characters are mapped before the legality test, so they always
                // survive in their substitute form, whatever the table says about them.
                foreach (char s in name)
                {
                    if ('<' == s)
                    {
                        builder.Append('(');
                    }
                    else if ('>' == s)
                    {
                        builder.Append(')');
                    }
                    else if ('{' == s)
                    {
                        builder.Append('[');
                    }
                    else if ('}' == s)
                    {
                        builder.Append(']');
                    }
                    else if (IsLegalCharInFileName(s))
                    {
                        builder.Append(s);
                    }
                    else
                    {
                        // Rejected characters become spaces rather than being dropped, so inner
                        // gaps stay visible and only leading or trailing ones vanish in the trim
                        // below.
                        builder.Append(' ');
                    }
                }

                // Trimming here removes spaces produced from rejected leading or trailing
                // characters before Path splits the name.
                name = builder.ToString().Trim();

                // Path splits at the last dot and the extension keeps its dot; for example
                // "report.final.pdf" gives the stem "report.final" and the extension ".pdf".
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(name).Trim();
                // The stem pass turns the remaining dots into spaces and cuts the stem to maxSize,
                // so in the result only the final dot separates an extension.
                fileNameWithoutExtension = SanitizeFileNameWithoutExtension(fileNameWithoutExtension, maxSize);

                string extension = Path.GetExtension(name).Trim();

                return TruncateFileName(fileNameWithoutExtension, extension, maxSize);
            }
            catch (Exception exp)
            {
                // The name comes back as it stood when the failure happened: the original input,
                // or the first-pass result if that was already assigned.
                Logger.LogError(exp.Message + exp.StackTrace);
                return name;
            }
        }

        /// <summary>
        /// Cleans a name that has no extension. It applies the same substitutions as
        /// SanitizeFileName, turns every dot into a space, trims, and then cuts hard to maxSize
        /// characters. CreateDocumentSet calls it directly with a limit of 123 for folder names.
        /// </summary>
        private static string SanitizeFileNameWithoutExtension(string name, int maxSize)
        {
            try
            {
                if (IsNullOrTrimEmpty(name))
                {
                    return name;
                }

                StringBuilder builder = new StringBuilder(name.Length);

                foreach (char s in name)
                {
                    if ('<' == s)
                    {
                        builder.Append('(');
                    }
                    else if ('>' == s)
                    {
                        builder.Append(')');
                    }
                    else if ('{' == s)
                    {
                        builder.Append('[');
                    }
                    else if ('}' == s)
                    {
                        builder.Append(']');
                    }
                    else if (s == '.')
                    {
                        builder.Append(' ');
                    }
                    else if (IsLegalCharInFileName(s))
                    {
                        builder.Append(s);
                    }
                    else
                    {
                        builder.Append(' ');
                    }
                }

                name = builder.ToString().Trim();

                // The cut comes after the trim and is not followed by another one. For example,
                // maxSize 4 on "ab cdef" gives "ab c".
                if (name.Length > maxSize)
                {
                    name = name.Substring(0, maxSize);
                }

                return name;
            }
            catch (Exception exp)
            {
                Logger.LogError(exp.Message + exp.StackTrace);
                return name;
            }
        }

        /// <summary>
        /// Joins stem and extension within maxSize by shortening only the stem. Null parts count as
        /// empty, and an extension longer than 10 characters is cut to its first 10. Example:
        /// maxSize 80, a 78-character stem and ".pdf" total 82, so the stem is cut to 76 and the
        /// result is exactly 80.
        /// </summary>
        private static string TruncateFileName(string fileNameWithoutExtension, string extension, int maxSize)
        {
            if (fileNameWithoutExtension == null)
            {
                fileNameWithoutExtension = string.Empty;
            }
            if (extension == null)
            {
                extension = string.Empty;
            }
            if (extension.Length > 10)
            {
                extension = extension.Substring(0, 10);
            }
            if (fileNameWithoutExtension.Length + extension.Length > maxSize)
            {
                // name is too long
                int lengthToKeep = maxSize - extension.Length;

                // When the extension alone uses all of maxSize, lengthToKeep is zero or less and
                // the stem is left whole.
                if (lengthToKeep > 0)
                {
                    fileNameWithoutExtension = fileNameWithoutExtension.Substring(0, lengthToKeep);
                }
            }

            return fileNameWithoutExtension + extension;
        }

        /// <summary>
        /// Appends an underscore and a new Guid in "N" form (32 hex digits) between the stem and
        /// the extension. It uses the same null handling and 10-character extension cap as
        /// TruncateFileName, with a fixed limit of 95 for stem plus extension. Example: a
        /// 100-character stem with ".docx" is cut to 90, giving 90 + 1 + 32 + 5 = 128 characters.
        /// </summary>
        public static string CreateUniqueFileName(string fileNameWithoutExtension, string extension)
        {
            try
            {
                if (fileNameWithoutExtension == null)
                {
                    fileNameWithoutExtension = string.Empty;
                }
                if (extension == null)
                {
                    extension = string.Empty;
                }
                if (extension.Length > 10)
                {
                    extension = extension.Substring(0, 10);
                }
                if (fileNameWithoutExtension.Length + extension.Length > 95)
                {
                    // name is too long
                    int lengthToKeep = 95 - extension.Length;

                    if (lengthToKeep > 0)
                    {
                        fileNameWithoutExtension = fileNameWithoutExtension.Substring(0, lengthToKeep);
                    }
                }

                return fileNameWithoutExtension + "_" + Guid.NewGuid().ToString("N") + extension;
            }
            catch (Exception exp)
            {
                Logger.LogError(exp.Message + exp.StackTrace);
                // On failure the name is returned without the Guid suffix.
                return fileNameWithoutExtension + extension;
            }
        }

        /// <summary>
        /// Builds a document set folder name. Null or blank input yields just a 32-digit Guid.
        /// Otherwise the first 90 characters are trimmed and joined to a new Guid with an
        /// underscore, so the result is at most 90 + 1 + 32 = 123 characters. That matches the
        /// limit CreateDocumentSet uses on its first attempt.
        /// </summary>
        public static string CreateUniqueDocSetName(string docSetName)
        {
            try
            {
                if (IsNullOrTrimEmpty(docSetName))
                {
                    return Guid.NewGuid().ToString("N");
                }

                if (docSetName.Length > 90)
                {
                    docSetName = docSetName.Substring(0, 90);
                }

                docSetName = docSetName.Trim() + "_" + Guid.NewGuid().ToString("N");

                return docSetName;
            }
            catch (Exception exp)
            {
                Logger.LogError(exp.Message + exp.StackTrace);
                // On failure returns docSetName as it stood at that point, possibly already cut to
                // 90 characters.
                return docSetName;
            }
        }

        /// <summary>
        /// Finds a field of the list by internal name in two round trips. A filtered LoadQuery
        /// first checks that a field with exactly that InternalName exists, so a missing name
        /// yields null. Only then does GetByInternalNameOrTitle fetch the field, with just Id,
        /// Title and InternalName loaded. The web and list are opened by their IDs on every call.
        /// </summary>
        public static Field GetFieldByInternalName(ClientContext context, Guid webId, Guid listId, string fieldInternalName)
        {
            Web web = context.Site.OpenWebById(webId);

            List list = web.Lists.GetById(listId);

            var expField = from Field f in list.Fields
                           where f.InternalName == fieldInternalName
                           select f;

            var matchingFields = context.LoadQuery(expField);
            context.ExecuteQuery();

            if (matchingFields.Count() == 0)
            {
                return null;
            }

            // GetByInternalNameOrTitle accepts either kind of name, while the existence check
            // above tested the InternalName property alone.
            Field currField = list.Fields.GetByInternalNameOrTitle(fieldInternalName);
            context.Load(currField, editedField => editedField.Id, editedField => editedField.Title, editedField => editedField.InternalName);
            context.ExecuteQuery();

            return currField;
        }

        /// <summary>
        /// Same two-step lookup as GetFieldByInternalName, except that the existence check compares
        /// Title and that title is then passed to GetByInternalNameOrTitle.
        /// </summary>
        public static Field GetFieldByTitle(ClientContext context, Guid webId, Guid listId, string fieldName)
        {
            Web web = context.Site.OpenWebById(webId);

            List list = web.Lists.GetById(listId);

            var expField = from Field f in list.Fields
                           where f.Title == fieldName
                           select f;

            var matchingFields = context.LoadQuery(expField);
            context.ExecuteQuery();

            if (matchingFields.Count() == 0)
            {
                return null;
            }

            Field currField = list.Fields.GetByInternalNameOrTitle(fieldName);
            context.Load(currField, editedField => editedField.Id, editedField => editedField.Title, editedField => editedField.InternalName);
            context.ExecuteQuery();

            return currField;
        }

        /// <summary>
        /// Adds a multi-line text field to the list and to all its content types, sending the add,
        /// the title change and the load in a single ExecuteQuery. internalName goes into the
        /// schema's Name attribute, and name is applied afterwards as the Title. fullHtml false
        /// adds RichTextMode="Compatible"; true leaves that attribute out. The three show strings
        /// are copied verbatim into the schema attributes. A blank name or internalName throws
        /// before any request is sent.
        /// </summary>
        public static Field CreateNoteField(ClientContext context, Guid webId, Guid listId, string name, string internalName, string showInNewForm, string showInEditForm, string showInDisplayForm, bool fullHtml)
        {
            if (IsNullOrTrimEmpty(name))
            {
                throw new Exception("Input name is null or empty");
            }
            if (IsNullOrTrimEmpty(internalName))
            {
                throw new Exception("Input internalName is null or empty");
            }

            Web web = context.Site.OpenWebById(webId);

            List list = web.Lists.GetById(listId);

            string schemaXml = null;

            if (fullHtml)
            {
                schemaXml = String.Format(@"<Field Type=""Note"" Name=""{0}"" ShowInNewForm=""{1}"" ShowInEditForm=""{2}"" ShowInDisplayForm=""{3}"" />", internalName, showInNewForm, showInEditForm, showInDisplayForm);
            }
            else
            {
                schemaXml = String.Format(@"<Field Type=""Note"" Name=""{0}"" ShowInNewForm=""{1}"" ShowInEditForm=""{2}"" ShowInDisplayForm=""{3}"" RichTextMode=""Compatible""/>", internalName, showInNewForm, showInEditForm, showInDisplayForm);
            }

            // The second argument, false, leaves the new field out of the list's default view.
            Field noteField = list.Fields.AddFieldAsXml(schemaXml, false, AddFieldOptions.AddToAllContentTypes | AddFieldOptions.AddFieldCheckDisplayName);
            // Title is set after AddFieldAsXml because the schema carries only the internal Name;
            // Update stages the change for the same batch as the add.
            noteField.Title = name;
            noteField.Update();

            context.Load(noteField, editedField => editedField.Id, editedField => editedField.Title, editedField => editedField.InternalName);

            context.ExecuteQuery();

            return noteField;
        }

        /// <summary>
        /// Adds a single-line text field with the same input checks, schema attributes and
        /// one-request batch as CreateNoteField, but with no rich text option.
        /// </summary>
        public static Field CreateTextField(ClientContext context, Guid webId, Guid listId, string name, string internalName, string showInNewForm, string showInEditForm, string showInDisplayForm)
        {
            if (IsNullOrTrimEmpty(name))
            {
                throw new Exception("Input name is null or empty");
            }
            if (IsNullOrTrimEmpty(internalName))
            {
                throw new Exception("Input internalName is null or empty");
            }

            Web web = context.Site.OpenWebById(webId);

            List list = web.Lists.GetById(listId);

            string schemaXml = String.Format(@"<Field Type=""Text"" Name=""{0}"" ShowInNewForm=""{1}"" ShowInEditForm=""{2}"" ShowInDisplayForm=""{3}"" />", internalName, showInNewForm, showInEditForm, showInDisplayForm);

            Field textField = list.Fields.AddFieldAsXml(schemaXml, false, AddFieldOptions.AddToAllContentTypes | AddFieldOptions.AddFieldCheckDisplayName);
            textField.Title = name;
            textField.Update();

            context.Load(textField, editedField => editedField.Id, editedField => editedField.Title, editedField => editedField.InternalName);

            context.ExecuteQuery();

            return textField;
        }

        /// <summary>
        /// Adds a date and time field with the same input checks, schema attributes and one-request
        /// batch as CreateTextField.
        /// </summary>
        public static Field CreateDateTimeField(ClientContext context, Guid webId, Guid listId, string name, string internalName, string showInNewForm, string showInEditForm, string showInDisplayForm)
        {
            if (IsNullOrTrimEmpty(name))
            {
                throw new Exception("Input name is null or empty");
            }
            if (IsNullOrTrimEmpty(internalName))
            {
                throw new Exception("Input internalName is null or empty");
            }

            Web web = context.Site.OpenWebById(webId);

            List list = web.Lists.GetById(listId);

            string schemaXml = String.Format(@"<Field Type=""DateTime"" Name=""{0}"" ShowInNewForm=""{1}"" ShowInEditForm=""{2}"" ShowInDisplayForm=""{3}"" />", internalName, showInNewForm, showInEditForm, showInDisplayForm);

            Field dateField = list.Fields.AddFieldAsXml(schemaXml, false, AddFieldOptions.AddToAllContentTypes | AddFieldOptions.AddFieldCheckDisplayName);
            dateField.Title = name;
            dateField.Update();

            context.Load(dateField, editedField => editedField.Id, editedField => editedField.Title, editedField => editedField.InternalName);

            context.ExecuteQuery();

            return dateField;
        }


        /// <summary>
        /// Copies obj by serializing it to XML in memory and reading it back. T must therefore be
        /// serializable by XmlSerializer. Only what the serializer writes (public read-write
        /// members) survives; everything else comes back at its default value.
        /// </summary>
        public static T DeepClone<T>(T obj)
        {
            using (var ms = new MemoryStream())
            {
                var xs = new XmlSerializer(typeof(T));
                xs.Serialize(ms, obj);
                // Rewinding is required because Serialize leaves the stream position at the end,
                // where Deserialize would find nothing to read.
                ms.Position = 0;
                return (T)xs.Deserialize(ms);
            }
        }

        /// <summary>
        /// Keeps at most the first 44 characters of the conversation index text, then trims; null
        /// or blank input is returned unchanged. TryUpdateSPItem stores the result in the thread ID
        /// field, which the ByIndex lookups compare with Eq, so a value searched for has to be cut
        /// the same way to match.
        /// </summary>
        public static string ExtractHeaderFromThreadIndex(string threadIndex)
        {
            if (IsNullOrTrimEmpty(threadIndex))
            {
                return threadIndex;
            }

            if (threadIndex.Length > 44)
            {
                return threadIndex.Substring(0, 44).Trim();
            }

            return threadIndex.Trim();
        }

        /// <summary>
        /// Keeps only whitespace, letters and digits, cuts to 255 characters, then trims. Example:
        /// "RE: Q3 plan!" becomes "RE Q3 plan". TryUpdateSPItem stores the result as the thread
        /// topic that the ByTopic lookups compare with Eq.
        /// </summary>
        public static string RemoveNonLetterAndTruncate(string text)
        {
            if (IsNullOrTrimEmpty(text))
            {
                return text;
            }

            StringBuilder sbNewText = new StringBuilder(text.Length);

            foreach (char s in text)
            {
                if (Char.IsWhiteSpace(s) || Char.IsLetterOrDigit(s))
                {
                    sbNewText.Append(s);
                }
            }

            string strNewText = sbNewText.ToString();

            if (strNewText.Length > 255)
            {
                strNewText = strNewText.Substring(0, 255);
            }

            return strNewText.Trim();
        }

        /// <summary>
        /// Reads the profile's last run time from a text file in the per-profile folder under the
        /// user's local application data path. A missing file, blank content, or any read or parse
        /// error gives null, and errors are logged. DateTime.Parse uses the current culture, so the
        /// stored text must be in a form that culture accepts.
        /// </summary>
        public static DateTime? GetProfileLastSync(Profile profile)
        {
            try
            {
                string lastSyncFile = System.Windows.Forms.Application.LocalUserAppDataPath + @"\" + profile.ID + @"\" + Constant.LastSyncFileName; //When was the application last run
                if (File.Exists(lastSyncFile))
                {
                    string dateString = File.ReadAllText(lastSyncFile);
                    if (!IsNullOrTrimEmpty(dateString))
                    {
                        return DateTime.Parse(dateString);
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (Exception exp)
            {
                Logger.LogError(exp.Message + exp.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Builds an Outlook filter of the form "[received property]&gt;'time'". The time is
        /// importSince when given. Otherwise it is the last sync time minus five minutes, where a
        /// missing last sync means yesterday at midnight and anything older than 30 days is moved
        /// up to 30 days ago at midnight. The last sync file is read and logged even when
        /// importSince is given.
        /// </summary>
        public static string BuildOutlookFilter(Profile profile, DateTime? importSince)
        {
            DateTime? lastSync = GetProfileLastSync(profile);

            if (!lastSync.HasValue)
            {
                // Example: with no last-sync file, a run at any time on day D starts from D-1 at
                // 00:00, and the filter below then uses D-2 at 23:55.
                lastSync = DateTime.Now.AddDays(-1).Date;
            }

            // The 30-day clamp applies only to lastSync; an importSince further back is used as
            // given.
            if (DateTime.Now - lastSync.Value > TimeSpan.FromDays(30))
            {
                lastSync = DateTime.Now.AddDays(-30).Date;
            }

            Logger.LogInfo(profile.OutlookFolderName + " last sync: " + lastSync.ToString());

            StringBuilder sbFilter = new StringBuilder(@"[" + Constant.OlReceived + @"]>'");

            if (importSince.HasValue)
            {
                // "g" is the current culture's short date with short time, so seconds are dropped
                // from the filter.
                sbFilter.Append(importSince.Value.ToString(@"g"));
            }
            else
            {
                // Stepping back five minutes makes this window start slightly before the recorded
                // last sync, overlapping the previous one.
                sbFilter.Append(lastSync.Value.AddMinutes(-5).ToString(@"g"));
            }

            sbFilter.Append("'");

            return sbFilter.ToString();
        }

        /// <summary>
        /// Resolves the profile's stored folder from its entry ID and store ID. A null app throws,
        /// while missing profile data returns null. The as cast also yields null when the ID
        /// resolves to something other than a Folder.
        /// </summary>
        public static Microsoft.Office.Interop.Outlook.Folder GetOutlookFolder(Profile profile, Microsoft.Office.Interop.Outlook.Application app)
        {
            if (app == null)
            {
                throw new Exception("input outlook application object is null");
            }

            if (profile == null || profile.OutlookFolderInfo == null || IsNullOrTrimEmpty(profile.OutlookFolderInfo.EntryID) || IsNullOrTrimEmpty(profile.OutlookFolderInfo.StoreID))
            {
                return null;
            }

            return app.Session.GetFolderFromID(profile.OutlookFolderInfo.EntryID, profile.OutlookFolderInfo.StoreID) as Microsoft.Office.Interop.Outlook.Folder;
        }

        /// <summary>
        /// Same resolution as GetOutlookFolder, but using the profile's sent-items folder IDs.
        /// </summary>
        public static Microsoft.Office.Interop.Outlook.Folder GetOutlookSentFolder(Profile profile, Microsoft.Office.Interop.Outlook.Application app)
        {
            if (app == null)
            {
                throw new Exception("input outlook application object is null");
            }

            if (profile == null || profile.OutlookSentFolderInfo == null || IsNullOrTrimEmpty(profile.OutlookSentFolderInfo.EntryID) || IsNullOrTrimEmpty(profile.OutlookSentFolderInfo.StoreID))
            {
                return null;
            }

            return app.Session.GetFolderFromID(profile.OutlookSentFolderInfo.EntryID, profile.OutlookSentFolderInfo.StoreID) as Microsoft.Office.Interop.Outlook.Folder;
        }

        /// <summary>
        /// Returns the attachment's content ID, the value an HTML body refers to as cid:..., or
        /// null when reading it fails; such failures are logged.
        /// </summary>
        public static string GetAttachmentContentID(Attachment attachment)
        {
            try
            {
                PropertyAccessor pa = attachment.PropertyAccessor;
                return pa.GetProperty(PR_ATTACH_CONTENT_ID) as string;
            }
            catch (Exception exp)
            {
                Logger.LogError(exp.Message + exp.StackTrace);
                return null;
            }

        }

        /// <summary>
        /// Reports whether the HTML body has an img tag whose src is exactly "cid:" plus the
        /// content ID, matched case-insensitively with the ID regex-escaped. A null or empty body
        /// or ID gives false. The pattern needs at least one character between "&lt;img" and src,
        /// and between the closing quote and a later '&gt;'. Because . does not match line breaks
        /// without Singleline, the whole tag must sit on one line; Multiline only changes ^ and $,
        /// which the pattern does not use.
        /// </summary>
        public static bool IsVmlIimage(string htmlBody, string contentID)
        {
            if (String.IsNullOrEmpty(htmlBody))
            {
                return false;
            }

            if (String.IsNullOrEmpty(contentID))
            {
                return false;
            }

            string regExp = @"\<img.+?src=""cid:" + Regex.Escape(contentID) + @""".+?\>";
            Match match = Regex.Match(htmlBody, regExp, RegexOptions.CultureInvariant | RegexOptions.Multiline | RegexOptions.IgnoreCase);

            return match.Success;
        }

        /// <summary>
        /// get item's attachments: key - filename (lower case), value - attachment url
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="listService"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetListItemAttachmentTable(Profile profile, Lorrevo.EmailSync.SPListSvc.Lists listService, ListItem item)
        {
            try
            {
                // Null inputs are logged and give null. That differs from the empty table returned
                // below when the item simply has no attachments.
                if (profile == null || listService == null || item == null)
                {
                    Logger.LogError("GetListItemAttachmentTable input parameters error");
                    return null;
                }

                Dictionary<string, string> attachmentTable = new Dictionary<string, string>();

                // Calls the Lists web service with the list title and the numeric item ID as text;
                // each child node's inner text is one attachment URL.
                XmlNode nodes = listService.GetAttachmentCollection(profile.SharePointListInfo.ListTitle, item.Id.ToString());
                if (nodes == null || nodes.ChildNodes.Count == 0)
                {
                    return attachmentTable;
                }

                foreach (XmlNode node in nodes.ChildNodes)
                {
                    string url = node.InnerText;
                    // The key is the text after the last '/', lower-cased; for example
                    // ".../Attachments/7/Report.PDF" gives "report.pdf".
                    // UploadAttachmentsToListItem looks up lower-cased sanitized names against
                    // these keys.
                    string[] urlParts = url.Split(new Char[] { '/' });
                    if (urlParts.Length > 0)
                    {
                        string fileName = urlParts[urlParts.Length - 1];
                        // Dictionary.Add throws on a repeated key, and the catch below then logs
                        // and returns null for the whole table.
                        attachmentTable.Add(fileName.ToLower(), url);
                    }
                }

                return attachmentTable;
            }
            catch (Exception exp)
            {
                Logger.LogError(exp.Message + exp.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Finds the first list item whose thread ID field equals threadIndex, or null. A null
        /// profile or context, or a blank index, returns null without sending a request.
        /// </summary>
        public static ListItem GetListThreadItemByIndex(Profile profile, ClientContext context, string threadIndex)
        {
            if (profile == null || context == null || IsNullOrTrimEmpty(threadIndex))
            {
                return null;
            }

            StringBuilder sbCamlQuery = new StringBuilder(@"<View><Query><Where>");

            // SecurityElement.Escape writes characters such as < and & as XML entities inside the
            // CAML value.
            sbCamlQuery.Append(@"<Eq><FieldRef Name='" + Constant.ThreadIdFieldInternalName + @"' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(threadIndex) + @"</Value></Eq>");

            sbCamlQuery.Append(@"</Where></Query></View>");

            ListItem item = GetListItemByQuery(profile, context, sbCamlQuery.ToString());
            if (item == null)
            {
                Logger.LogVerbose("Did not find item based on thread index: " + threadIndex);
            }

            return item;
        }

        /// <summary>
        /// Document library variant: a CAML And pairs the thread ID test with a test on the
        /// profile's content type ID, the same ID CreateDocumentSet assigns to new folders.
        /// profile.ContentTypeInfo must be set.
        /// </summary>
        public static ListItem GetDocLibThreadItemByIndex(Profile profile, ClientContext context, string threadIndex)
        {
            if (profile == null || context == null || IsNullOrTrimEmpty(threadIndex))
            {
                return null;
            }

            StringBuilder sbCamlQuery = new StringBuilder(@"<View><Query><Where><And>");

            sbCamlQuery.Append(@"<Eq><FieldRef Name='ContentTypeId' /><Value Type='ContentTypeId'>" + profile.ContentTypeInfo.Id + @"</Value></Eq>");
            sbCamlQuery.Append(@"<Eq><FieldRef Name='" + Constant.ThreadIdFieldInternalName + @"' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(threadIndex) + @"</Value></Eq>");

            sbCamlQuery.Append(@"</And></Where></Query></View>");

            ListItem item = GetListItemByQuery(profile, context, sbCamlQuery.ToString());
            if (item == null)
            {
                Logger.LogVerbose("Did not find document set based on thread index: " + threadIndex);
            }

            return item;
        }

        /// <summary>
        /// Finds a list item with this thread topic whose received date lies between midnight 90
        /// days before receivedTime and now. CAML And takes exactly two conditions, so the date
        /// range forms its own And nested inside the outer one. Example: receivedTime at 14:30 on
        /// day D gives a lower bound of D-90 at 00:00.
        /// </summary>
        public static ListItem GetListThreadItemByTopic(Profile profile, ClientContext context, string threadTopic, DateTime receivedTime)
        {
            if (profile == null || context == null || IsNullOrTrimEmpty(threadTopic))
            {
                return null;
            }

            DateTime receivedTime90days = receivedTime.AddDays(-90).Date;
            string isoReceivedTime90days = CreateISO8601DateTimeFromSystemDateTime(receivedTime90days);
            string isoNow = CreateISO8601DateTimeFromSystemDateTime(DateTime.Now);

            StringBuilder sbCamlQuery = new StringBuilder(@"<View><Query><Where><And>");

            sbCamlQuery.Append(@"<Eq><FieldRef Name='" + Constant.ThreadTopicFieldInternalName + @"' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(threadTopic) + @"</Value></Eq>");
            sbCamlQuery.Append(@"<And>");
            sbCamlQuery.Append(@"<Geq><FieldRef Name='" + Constant.ReceivedFieldInternalName + @"' /><Value IncludeTimeValue='TRUE' Type='DateTime'>" + isoReceivedTime90days + @"</Value></Geq>");
            sbCamlQuery.Append(@"<Leq><FieldRef Name='" + Constant.ReceivedFieldInternalName + @"' /><Value IncludeTimeValue='TRUE' Type='DateTime'>" + isoNow + @"</Value></Leq>");
            sbCamlQuery.Append(@"</And>");

            sbCamlQuery.Append(@"</And></Where></Query></View>");

            ListItem item = GetListItemByQuery(profile, context, sbCamlQuery.ToString());
            if (item == null)
            {
                Logger.LogVerbose("Did not find item based on thread topic: " + threadTopic + " (" + DateTime.Now.ToString() + @" vs " + receivedTime90days.ToString());
            }

            return item;

        }

        /// <summary>
        /// Document library variant with four conditions arranged as And(And(content type, topic),
        /// And(from, to)), because each CAML And holds two children. The time window is the same as
        /// in GetListThreadItemByTopic.
        /// </summary>
        public static ListItem GetDocLibThreadItemByTopic(Profile profile, ClientContext context, string threadTopic, DateTime receivedTime)
        {
            if (profile == null || context == null || IsNullOrTrimEmpty(threadTopic))
            {
                return null;
            }

            DateTime receivedTime90days = receivedTime.AddDays(-90).Date;
            string isoReceivedTime90days = CreateISO8601DateTimeFromSystemDateTime(receivedTime90days);
            string isoNow = CreateISO8601DateTimeFromSystemDateTime(DateTime.Now);

            StringBuilder sbCamlQuery = new StringBuilder(@"<View><Query><Where><And>");

            sbCamlQuery.Append(@"<And>");
            sbCamlQuery.Append(@"<Eq><FieldRef Name='ContentTypeId' /><Value Type='ContentTypeId'>" + profile.ContentTypeInfo.Id + @"</Value></Eq>");
            sbCamlQuery.Append(@"<Eq><FieldRef Name='" + Constant.ThreadTopicFieldInternalName + @"' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(threadTopic) + @"</Value></Eq>");
            sbCamlQuery.Append(@"</And>");
            sbCamlQuery.Append(@"<And>");
            sbCamlQuery.Append(@"<Geq><FieldRef Name='" + Constant.ReceivedFieldInternalName + @"' /><Value IncludeTimeValue='TRUE' Type='DateTime'>" + isoReceivedTime90days + @"</Value></Geq>");
            sbCamlQuery.Append(@"<Leq><FieldRef Name='" + Constant.ReceivedFieldInternalName + @"' /><Value IncludeTimeValue='TRUE' Type='DateTime'>" + isoNow + @"</Value></Leq>");
            sbCamlQuery.Append(@"</And>");

            sbCamlQuery.Append(@"</And></Where></Query></View>");

            ListItem item = GetListItemByQuery(profile, context, sbCamlQuery.ToString());
            if (item == null)
            {
                Logger.LogVerbose("Did not find document set based on thread topic: " + threadTopic + " (" + DateTime.Now.ToString() + @" vs " + receivedTime90days.ToString());
            }

            return item;
        }

        /// <summary>
        /// Looks up by the built-in ID field, for which Type='Counter' is the matching value type.
        /// itemId is sent as text, after XML escaping.
        /// </summary>
        public static ListItem GetListItemById(Profile profile, ClientContext context, string itemId)
        {
            if (profile == null || context == null || IsNullOrTrimEmpty(itemId))
            {
                return null;
            }

            StringBuilder sbCamlQuery = new StringBuilder(@"<View><Query><Where>");

            sbCamlQuery.Append(@"<Eq><FieldRef Name='ID' /><Value Type='Counter'>" + System.Security.SecurityElement.Escape(itemId) + @"</Value></Eq>");

            sbCamlQuery.Append(@"</Where></Query></View>");

            return GetListItemByQuery(profile, context, sbCamlQuery.ToString());
        }

        /// <summary>
        /// Runs the view on the profile's list and returns the first item it finds, or null.
        /// </summary>
        public static ListItem GetListItemByQuery(Profile profile, ClientContext context, string viewXml)
        {
            // The web and the list are resolved from the profile's stored IDs on every query.
            Web web = context.Site.OpenWebById(profile.SharePointListInfo.WebId);
            List list = web.Lists.GetById(profile.SharePointListInfo.ListId);

            CamlQuery camlQuery = new CamlQuery();
            camlQuery.ViewXml = viewXml;

            // No RowLimit is added here, so unless viewXml contains one, every matching item is
            // loaded before the first is taken. Any order in the view decides which item that is.
            ListItemCollection items = list.GetItems(camlQuery);
            context.Load(items);
            context.ExecuteQuery();

            if (items.Count > 0)
            {
                return items[0];
            }

            return null;
        }

        /// <summary>
        /// Tells whether any item in the profile's list has a mail ID field containing mailID.
        /// Contains is used rather than Eq because MergeMailIdFieldValue can store several IDs in
        /// one field joined by "; ", so an ID merged into a thread item is still found. Contains is
        /// a substring test on the stored text.
        /// </summary>
        public static Boolean FindMailItemInSPList(Profile profile, ClientContext context, string mailID)
        {
            if (profile == null || context == null || IsNullOrTrimEmpty(mailID))
            {
                return false;
            }

            Web web = context.Site.OpenWebById(profile.SharePointListInfo.WebId);
            List list = web.Lists.GetById(profile.SharePointListInfo.ListId);

            StringBuilder sbCamlQuery = new StringBuilder(@"<View><Query><Where>");

            sbCamlQuery.Append(@"<Contains><FieldRef Name='" + Constant.MailIdFieldInternalName + @"' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(mailID) + @"</Value></Contains>");

            sbCamlQuery.Append(@"</Where></Query></View>");

            CamlQuery camlQuery = new CamlQuery();
            camlQuery.ViewXml = sbCamlQuery.ToString();

            ListItemCollection items = list.GetItems(camlQuery);
            context.Load(items);

            context.ExecuteQuery();

            if (items.Count > 0)
            {
                Logger.LogVerbose("Found the mail item using: " + mailID + " in the target list");
                return true;
            }
            else
            {
                Logger.LogVerbose("Did not find the mail item using: " + mailID + " in the target list");
                return false;
            }
        }

        /// <summary>
        /// Same test for a document library. Unless SaveToRoot is set, the condition is wrapped in
        /// an And with the profile's content type. The opening &lt;And&gt; and its closing tag are
        /// added under the same flag, so they always pair up. Unlike the list variant, this one
        /// logs nothing.
        /// </summary>
        public static Boolean FindMailItemInSPDocLib(Profile profile, ClientContext context, string mailID)
        {
            if (profile == null || context == null || IsNullOrTrimEmpty(mailID))
            {
                return false;
            }

            Web web = context.Site.OpenWebById(profile.SharePointListInfo.WebId);
            List list = web.Lists.GetById(profile.SharePointListInfo.ListId);

            StringBuilder sbCamlQuery = new StringBuilder(@"<View><Query><Where>");

            if (!profile.SaveToRoot)
            {
                sbCamlQuery.Append(@"<And><Eq><FieldRef Name='ContentTypeId' /><Value Type='ContentTypeId'>" + profile.ContentTypeInfo.Id + @"</Value></Eq>");
            }

            sbCamlQuery.Append(@"<Contains><FieldRef Name='" + Constant.MailIdFieldInternalName + @"' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(mailID) + @"</Value></Contains>");

            if (!profile.SaveToRoot)
            {
                sbCamlQuery.Append(@"</And>");
            }

            sbCamlQuery.Append(@"</Where></Query></View>");

            CamlQuery camlQuery = new CamlQuery();
            camlQuery.ViewXml = sbCamlQuery.ToString();

            ListItemCollection items = list.GetItems(camlQuery);
            context.Load(items);

            context.ExecuteQuery();
            if (items.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sets a string field value to a List item
        /// Note: This function does not call Update() or ExecuteQuery()
        /// </summary>
        /// <param name="item"></param>
        /// <param name="fieldInternalName"></param>
        /// <param name="newValue"></param>
        public static void SetTextFieldValue(ListItem item, string fieldInternalName, string newValue, List<Lorrevo.EmailSync.SPCopySvc.FieldInformation> fileFieldInfoList, string fieldDisplayName)
        {
            if (item == null)
            {
                throw new Exception("Input ListItem item is null");
            }
            if (IsNullOrTrimEmpty(fieldInternalName))
            {
                throw new Exception("Input fieldInternalName is null or empty");
            }
            // A blank value leaves the field untouched and adds nothing to fileFieldInfoList, so
            // an existing value is never cleared.
            if (IsNullOrTrimEmpty(newValue))
            {
                return;
            }

            // Values are cut to 255 characters; for example, a 300-character recipient list keeps
            // its first 255.
            if (newValue.Length > 255)
            {
                newValue = newValue.Substring(0, 255);
            }


            item[fieldInternalName] = newValue;

            Logger.LogVerbose("Set field: " + item.Id + "," + fieldInternalName + " to new value: " + newValue);

            // The same cut value, keyed by display name, is queued as Text metadata;
            // UploadFileToDocSet passes this list to CopyIntoItems for the file.
            if (fileFieldInfoList != null)
            {
                Lorrevo.EmailSync.SPCopySvc.FieldInformation fileFieldInfo = new Lorrevo.EmailSync.SPCopySvc.FieldInformation();
                fileFieldInfo.DisplayName = fieldDisplayName;
                fileFieldInfo.Value = newValue;
                fileFieldInfo.Type = Lorrevo.EmailSync.SPCopySvc.FieldType.Text;

                fileFieldInfoList.Add(fileFieldInfo);
            }
        }

        /// <summary>
        /// Sets a DateTime field value to a List item
        /// Note: This function does not call Update() or ExecuteQuery()
        /// </summary>
        /// <param name="item"></param>
        /// <param name="fieldInternalName"></param>
        /// <param name="dateTime"></param>
        public static void SetDateTimeFieldValue(ListItem item, string fieldInternalName, DateTime dateTime, List<Lorrevo.EmailSync.SPCopySvc.FieldInformation> fileFieldInfoList, string fieldDisplayName)
        {
            if (item == null)
            {
                throw new Exception("Input ListItem item is null");
            }
            if (IsNullOrTrimEmpty(fieldInternalName))
            {
                throw new Exception("Input fieldInternalName is null or empty");
            }


            // An existing non-null date is kept. The value is written only when the field is not
            // among the loaded FieldValues or is loaded as null.
            if (item.FieldValues.Keys.Contains(fieldInternalName))
            {
                if (item[fieldInternalName] == null)
                {
                    item[fieldInternalName] = dateTime;
                    Logger.LogVerbose("Set field: " + item.Id + "," + fieldInternalName + " to new value: " + dateTime.ToString());
                }
            }
            else
            {
                item[fieldInternalName] = dateTime;
                Logger.LogVerbose("Set field: " + item.Id + "," + fieldInternalName + " to new value: " + dateTime.ToString());
            }

            // The field info always carries the new dateTime, formatted by ToString in the current
            // culture, even when the item kept its earlier date above.
            if (fileFieldInfoList != null)
            {
                Lorrevo.EmailSync.SPCopySvc.FieldInformation fileFieldInfo = new Lorrevo.EmailSync.SPCopySvc.FieldInformation();
                fileFieldInfo.DisplayName = fieldDisplayName;
                fileFieldInfo.Value = dateTime.ToString();
                fileFieldInfo.Type = Lorrevo.EmailSync.SPCopySvc.FieldType.DateTime;

                fileFieldInfoList.Add(fileFieldInfo);
            }
        }

        /// <summary>
        /// Sets a new field value by merging older value and the new value
        /// Note: This function does not call Update() or ExecuteQuery()
        /// </summary>
        /// <param name="item"></param>
        /// <param name="fieldInternalName"></param>
        /// <param name="newValue"></param>
        public static void MergeBodyFieldValue(ListItem item, string fieldInternalName, string newValue)
        {
            if (item == null)
            {
                throw new Exception("Input ListItem item is null");
            }
            if (IsNullOrTrimEmpty(fieldInternalName))
            {
                throw new Exception("Input fieldInternalName is null or empty");
            }
            // A blank new body is logged as an error and the field is not changed.
            if (IsNullOrTrimEmpty(newValue))
            {
                Logger.LogError("No email body is found. the new value from the mail body is null or empty");
                return;
            }

            //mark the body when the product is not licensed
            if (!LicenseInfo.CurrentLicense.IsValidProduct)
            {
                // The marker is added in front of the new part, so after the merge below it sits
                // directly before this message's body.
                StringBuilder sbBody = new StringBuilder(@"<span style='color:red'>TEST: ");
                sbBody.Append(newValue);

                newValue = sbBody.ToString();
            }

            try
            {
                // The new body goes in front of whatever the field holds, so the most recent
                // message comes first; a null or non-string stored value appends nothing. Example:
                // stored "B" and new "A" give "AB".
                if (item.FieldValues.Keys.Contains(fieldInternalName))
                {
                    StringBuilder sbBody = new StringBuilder(newValue);

                    string oldValue = item[fieldInternalName] as string;
                    sbBody.Append(oldValue);

                    item[fieldInternalName] = sbBody.ToString();
                }
                else
                {
                    item[fieldInternalName] = newValue;
                }
            }
            catch (Exception exp)
            {
                // Failures are logged and not rethrown, so the caller is not told that the body
                // was not set.
                Logger.LogError("Did not set the body field because: " + exp.Message + exp.StackTrace);
            }
        }

        /// <summary>
        /// Prepends newId to the field's ID list with "; " between entries. For example, stored
        /// "a@x" and new "b@y" give "b@y; a@x". A field that is absent or blank just gets newId. No
        /// length cap is applied here, unlike SetTextFieldValue. Only newId, not the merged list,
        /// goes into fileFieldInfoList.
        /// </summary>
        public static void MergeMailIdFieldValue(ListItem item, string fieldInternalName, string newId, List<Lorrevo.EmailSync.SPCopySvc.FieldInformation> fileFieldInfoList, string fieldDisplayName)
        {
            if (item == null)
            {
                throw new Exception("Input ListItem item is null");
            }
            if (IsNullOrTrimEmpty(fieldInternalName))
            {
                throw new Exception("Input fieldInternalName is null or empty");
            }
            if (IsNullOrTrimEmpty(newId))
            {
                Logger.LogError("Mail Id is null or empty");
                return;
            }

            if (item.FieldValues.Keys.Contains(fieldInternalName))
            {
                StringBuilder sbMailId = new StringBuilder(newId);

                string oldValue = item[fieldInternalName] as string;

                if (!IsNullOrTrimEmpty(oldValue))
                {
                    sbMailId.Append(@"; ");
                    sbMailId.Append(oldValue);
                }

                item[fieldInternalName] = sbMailId.ToString();

                Logger.LogVerbose("Set field: " + item.Id + "," + fieldInternalName + " to new value: " + newId);
            }
            else
            {
                item[fieldInternalName] = newId;
                Logger.LogVerbose("Set field: " + item.Id + "," + fieldInternalName + " to new value: " + newId);
            }

            if (fileFieldInfoList != null)
            {
                Lorrevo.EmailSync.SPCopySvc.FieldInformation fileFieldInfo = new Lorrevo.EmailSync.SPCopySvc.FieldInformation();
                fileFieldInfo.DisplayName = fieldDisplayName;
                fileFieldInfo.Value = newId;
                fileFieldInfo.Type = Lorrevo.EmailSync.SPCopySvc.FieldType.Text;

                fileFieldInfoList.Add(fileFieldInfo);
            }

        }

        /// <summary>
        /// Renders an HTML header block with From (sender name and SMTP address), Sent, To, then Cc
        /// and Bcc only when non-blank, and Subject. Each line sits in its own div with an inline
        /// 11px Arial style. A null mailItem is logged and gives null.
        /// </summary>
        public static string BuildEmailHeaders(MailItem mailItem, Application outlookApp)
        {
            if (mailItem == null)
            {
                Logger.LogError("Failed to build Email body, mail input is null");
                return null;
            }

            StringBuilder sbTo = new StringBuilder();
            StringBuilder sbCc = new StringBuilder();
            StringBuilder sbBcc = new StringBuilder();

            // Each address is followed by "; ", and the trailing separator is trimmed below; a
            // recipient whose address cannot be read adds an empty entry, since concatenating null
            // gives an empty string.
            foreach (Recipient recipient in mailItem.Recipients)
            {
                if (recipient.Type == (int)OlMailRecipientType.olTo)
                {
                    sbTo.Append(GetRecipientSMTPAddress(recipient) + "; ");
                }
                if (recipient.Type == (int)OlMailRecipientType.olCC)
                {
                    sbCc.Append(GetRecipientSMTPAddress(recipient) + "; ");
                }
                if (recipient.Type == (int)OlMailRecipientType.olBCC)
                {
                    sbBcc.Append(GetRecipientSMTPAddress(recipient) + "; ");
                }
            }

            // TrimEnd(' ') then TrimEnd(';') turns "a@x; b@y; " into "a@x; b@y".
            string strTo = sbTo.ToString().TrimEnd(new char[] { ' ' }).TrimEnd(new char[] { ';' });

            string strCc = sbCc.ToString().TrimEnd(new char[] { ' ' }).TrimEnd(new char[] { ';' });

            string strBcc = sbBcc.ToString().TrimEnd(new char[] { ' ' }).TrimEnd(new char[] { ';' });

            StringBuilder sbSimpleHeader = new StringBuilder();

            sbSimpleHeader.Append("<div><span style='font-family: \"Arial\",\"sans-serif\"; font-size: 11px;'>From: " +
                mailItem.SenderName + " [mailto:" + GetSenderSMTPAddress(mailItem, outlookApp) + "]</span></div>");

            sbSimpleHeader.Append("<div><span style='font-family: \"Arial\",\"sans-serif\"; font-size: 11px;'>Sent: ");

            // "f" is the current culture's full date with short time.
            sbSimpleHeader.Append(mailItem.SentOn.ToString(@"f") + @"   ");

            sbSimpleHeader.Append("</span></div>");

            sbSimpleHeader.Append("<div><span style='font-family: \"Arial\",\"sans-serif\"; font-size: 11px;'>To: " + strTo + @"   " + "</span></div>");

            if (!IsNullOrTrimEmpty(strCc))
            {
                sbSimpleHeader.Append("<div><span style='font-family: \"Arial\",\"sans-serif\"; font-size: 11px;'>Cc: " + strCc + "   " + "</span></div>");
            }

            if (!IsNullOrTrimEmpty(strBcc))
            {
                sbSimpleHeader.Append("<div><span style='font-family: \"Arial\",\"sans-serif\"; font-size: 11px;'>Bcc: " + strBcc + "   " + "</span></div>");
            }

            sbSimpleHeader.Append("<div><span style='font-family: \"Arial\",\"sans-serif\"; font-size: 11px;'>Subject: " + mailItem.Subject + "</span></div>");

            return sbSimpleHeader.ToString();


        }

        /// <summary>
        /// Wraps the header block and the given body in one div. A null emailBody yields the
        /// headers alone, and a null mailItem leaves the header part empty because
        /// StringBuilder.Append ignores a null string.
        /// </summary>
        public static string BuildEmailBody(MailItem mailItem, Application outlookApp, string emailBody)
        {
            StringBuilder sbEmlBody = new StringBuilder();
            sbEmlBody.Append("<div>");
            sbEmlBody.Append(BuildEmailHeaders(mailItem, outlookApp));

            if (emailBody != null)
            {
                sbEmlBody.Append(emailBody);
            }

            sbEmlBody.Append(@"</div>");

            return sbEmlBody.ToString();
        }

        /// <summary>
        ///  Update associated List Item fields based on mail item properties
        /// </summary>
        /// <param name="item"></param>
        /// <param name="mailItem"></param>
        public static void UpdateSPItem(Profile profile, ClientContext context, ListItem item, MailItem mailItem, Application outlookApp, List<Lorrevo.EmailSync.SPCopySvc.FieldInformation> fileFieldInfoList, bool isToSave)
        {
            // Records how many field info entries and which field values existed before the first
            // attempt, so a failed attempt can be undone back to exactly this point.
            int fileFieldInfoCount = fileFieldInfoList == null ? 0 : fileFieldInfoList.Count;
            // A new Dictionary copies the entries, so later changes to item.FieldValues do not
            // affect this snapshot.
            Dictionary<string, object> fieldValues = item == null ? null : new Dictionary<string, object>(item.FieldValues);

            // The first attempt also writes the received and sent dates.
            bool tryWithUpdateDate = Utility.TryUpdateSPItem(profile, context, item, mailItem, outlookApp, fileFieldInfoList, isToSave, true);

            if (!tryWithUpdateDate)
            {
                //retry from the field values and file fields that the item had before the first try
                if (fileFieldInfoList != null)
                {
                    // Removes only the entries the failed attempt appended and keeps those the
                    // caller added earlier; for example, 3 entries before and 9 after removes the
                    // last 6.
                    fileFieldInfoList.RemoveRange(fileFieldInfoCount, fileFieldInfoList.Count - fileFieldInfoCount);
                }
                if (item != null)
                {
                    // Restoring the snapshot keeps staged values from being applied twice, such as
                    // the mail ID that MergeMailIdFieldValue prepends to the current value.
                    item.FieldValues.Clear();
                    foreach (KeyValuePair<string, object> fieldValue in fieldValues)
                    {
                        item.FieldValues.Add(fieldValue.Key, fieldValue.Value);
                    }
                }

                // The retry skips the two date fields. Its result is not checked; a second failure
                // is only logged inside TryUpdateSPItem.
                Utility.TryUpdateSPItem(profile, context, item, mailItem, outlookApp, fileFieldInfoList, isToSave, false);
            }
        }

        /// <summary>
        /// Copies mail properties into the item's mapped fields in a fixed order and, when isToSave
        /// is set, saves the item and loads its DisplayName in one request. Any exception,
        /// including the one thrown for a null item, is logged and turned into false so that
        /// UpdateSPItem can retry. Subject, From, Domain, SenderName, To, Cc and Bcc field infos
        /// are used only when their Save flag is on. The thread ID, thread topic and mail ID fields
        /// are always written, and the received and sent fields are written when updateDate is
        /// true.
        /// </summary>
        private static bool TryUpdateSPItem(Profile profile, ClientContext context, ListItem item, MailItem mailItem, Application outlookApp, List<Lorrevo.EmailSync.SPCopySvc.FieldInformation> fileFieldInfoList, bool isToSave, bool updateDate)
        {
            try
            {
                if (item == null)
                {
                    throw new Exception(profile.OutlookFolderName + @" does not contain email ");
                }

                if (profile.SaveSubject)
                {
                    SetTextFieldValue(item, profile.SubjectFieldInfo.InternalName, mailItem.Subject, fileFieldInfoList, profile.SubjectFieldInfo.Title);
                }

                if (profile.SaveFrom)
                {
                    // The domain comes from the same SMTP address; for example "x@y" gives "y".
                    string emailFrom = Utility.GetSenderSMTPAddress(mailItem, outlookApp);
                    SetTextFieldValue(item, profile.FromFieldInfo.InternalName, emailFrom, fileFieldInfoList, profile.FromFieldInfo.Title);

                    string emailDomain = GetFromDomain(emailFrom);
                    SetTextFieldValue(item, profile.DomainFieldInfo.InternalName, emailDomain, fileFieldInfoList, profile.DomainFieldInfo.Title);

                    SetTextFieldValue(item, profile.SenderNameFieldInfo.InternalName, mailItem.SenderName, fileFieldInfoList, profile.SenderNameFieldInfo.Title);
                }

                StringBuilder sbTo = new StringBuilder();
                StringBuilder sbCc = new StringBuilder();
                StringBuilder sbBcc = new StringBuilder();
                foreach (Recipient recipient in mailItem.Recipients)
                {
                    if (recipient.Type == (int)OlMailRecipientType.olTo)
                    {
                        sbTo.Append(GetRecipientSMTPAddress(recipient) + "; ");
                    }
                    if (recipient.Type == (int)OlMailRecipientType.olCC)
                    {
                        sbCc.Append(GetRecipientSMTPAddress(recipient) + "; ");
                    }
                    if (recipient.Type == (int)OlMailRecipientType.olBCC)
                    {
                        sbBcc.Append(GetRecipientSMTPAddress(recipient) + "; ");
                    }
                }

                if (profile.SaveTo)
                {
                    SetTextFieldValue(item, profile.ToFieldInfo.InternalName, sbTo.ToString().TrimEnd(new char[] { ' ' }).TrimEnd(new char[] { ';' }), fileFieldInfoList, profile.ToFieldInfo.Title);
                }

                if (profile.SaveCc)
                {
                    SetTextFieldValue(item, profile.CcFieldInfo.InternalName, sbCc.ToString().TrimEnd(new char[] { ' ' }).TrimEnd(new char[] { ';' }), fileFieldInfoList, profile.CcFieldInfo.Title);
                }

                if (profile.SaveBcc)
                {
                    SetTextFieldValue(item, profile.BccFieldInfo.InternalName, sbBcc.ToString().TrimEnd(new char[] { ' ' }).TrimEnd(new char[] { ';' }), fileFieldInfoList, profile.BccFieldInfo.Title);
                }

                // The thread ID and topic pass through the same helpers whose output the ByIndex
                // and ByTopic lookups compare against.
                SetTextFieldValue(item, profile.ThreadIdFieldInfo.InternalName, ExtractHeaderFromThreadIndex(mailItem.ConversationIndex), fileFieldInfoList, profile.ThreadIdFieldInfo.Title);

                SetTextFieldValue(item, profile.ThreadTopicFieldInfo.InternalName, RemoveNonLetterAndTruncate(mailItem.ConversationTopic), fileFieldInfoList, profile.ThreadTopicFieldInfo.Title);

                // GetEmailID may return null; MergeMailIdFieldValue then logs it and leaves the
                // field alone.
                string emailMailId = GetEmailID(mailItem);
                MergeMailIdFieldValue(item, profile.EmailIdFieldInfo.InternalName, emailMailId, fileFieldInfoList, profile.EmailIdFieldInfo.Title);

                if (updateDate)
                {
                    SetDateTimeFieldValue(item, profile.ReceivedFieldInfo.InternalName, mailItem.ReceivedTime, fileFieldInfoList, profile.ReceivedFieldInfo.Title);

                    SetDateTimeFieldValue(item, profile.SentFieldInfo.InternalName, mailItem.SentOn, fileFieldInfoList, profile.SentFieldInfo.Title);
                }


                if (isToSave)
                {
                    item.Update();
                    // Loading DisplayName gives UploadFileToDocSet the folder name it puts in the
                    // file's path.
                    context.Load(item, listItem => listItem.DisplayName);
                    context.ExecuteQuery();
                }

                return true;
            }
            catch (Exception exp)
            {
                Logger.LogError("Failed to update SharePoint item with field values because: " + exp.Message + " Stack: " + exp.StackTrace);
                Logger.LogError("Trying again without updating received and sentton fields");
                return false;
            }
        }

        /// <summary>
        /// Returns the text between the first and second '@' of the trimmed address: "x@y" gives
        /// "y" and "a@b@c" gives "b". An address with no '@' gives an empty string, and null or
        /// blank input comes back unchanged.
        /// </summary>
        public static string GetFromDomain(string emailAddress)
        {
            if (IsNullOrTrimEmpty(emailAddress))
            {
                return emailAddress;
            }
            emailAddress = emailAddress.Trim();

            string[] tokens = emailAddress.Split(new char[] { '@' });

            if (tokens.Length > 1)
            {
                return tokens[1];
            }

            return string.Empty;
        }

        /// <summary>
        /// Uploads each mail attachment as an attachment of the list item through the Lists web
        /// service, and rewrites cid: references in the HTML body to the uploaded URLs, returning
        /// the rewritten body in emailBody. The existing attachment table is read once before the
        /// loop and is not refreshed. Each attachment is first saved to the per-profile local
        /// folder, and UploadFileToItem deletes that copy after use.
        /// </summary>
        public static void UploadAttachmentsToListItem(Profile profile, ClientContext context, Lorrevo.EmailSync.SPListSvc.Lists listService, ListItem item, MailItem mailItem, out string emailBody)
        {
            if (item == null)
            {
                throw new Exception(profile.OutlookFolderName + " mail item's id is null");
            }

            Dictionary<string, string> existingAttachmentTable = Utility.GetListItemAttachmentTable(profile, listService, item);


            // emailBody starts as the mail's HTML body, and each upload below may rewrite it, so
            // later attachments see the earlier replacements.
            emailBody = mailItem.HTMLBody;

            foreach (Attachment attachment in mailItem.Attachments)
            {
                //skip images embeded in the html body
                string contentID = Utility.GetAttachmentContentID(attachment);
                // An attachment is skipped only when its content ID appears in a one-line img src,
                // as tested by IsVmlIimage. One with no content ID, or whose ID appears elsewhere
                // in the body, is uploaded.
                if (String.IsNullOrEmpty(contentID) || !Utility.IsVmlIimage(emailBody, contentID))
                {
                    string fileName = string.Empty;
                    try
                    {
                        // If reading FileName throws, a 32-digit Guid becomes the name instead.
                        fileName = attachment.FileName;
                    }
                    catch
                    {
                        fileName = Guid.NewGuid().ToString("N");
                    }

                    //Rename the attachment to a better name
                    string newFileName = Utility.SanitizeFileName(fileName);

                    //Save attachment to application local data path
                    string filePath = System.Windows.Forms.Application.LocalUserAppDataPath + @"\" + profile.ID + @"\" + newFileName;
                    // This local copy is the file that UploadFileToItem reads and then deletes.
                    attachment.SaveAsFile(filePath);

                    if (profile.OverWrite)
                    {
                        //To overwrite attachment, first remove the existing one
                        try
                        {
                            // Table keys are lower-case file names, so the sanitized name is
                            // lower-cased before the lookup. Any failure of the delete is ignored
                            // and the upload still runs.
                            if (existingAttachmentTable != null && existingAttachmentTable.Keys.Contains(newFileName.ToLower()))
                            {
                                listService.DeleteAttachment(profile.SharePointListInfo.ListTitle, item.Id.ToString(), existingAttachmentTable[newFileName.ToLower()]);
                            }
                        }
                        catch
                        {
                        }
                    }


                    //upload attachment to SharePoint
                    string itemAttachmentUrl = UploadFileToItem(profile, listService, filePath, newFileName, item.Id.ToString());

                    //replace html image source with filepath after the upload
                    if (!string.IsNullOrEmpty(itemAttachmentUrl) && !string.IsNullOrEmpty(contentID))
                    {
                        // The new URL is the web URL without its trailing slash, a slash, and the
                        // text UploadFileToItem returned. It is quoted so that it replaces the
                        // whole quoted "cid:..." value. $ is doubled because Regex.Replace treats
                        // $ in a replacement string as a substitution marker.
                        string newImgUrl = @"""" + profile.SharePointWebUrl.TrimEnd(new char[] { '/' }) + @"/" + itemAttachmentUrl + @"""";
                        string oldImgUrl = @"""cid:" + contentID + @"""";
                        emailBody = Regex.Replace(emailBody, Regex.Escape(oldImgUrl), newImgUrl.Replace("$", "$$"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    }
                }
            }
        }

        /// <summary>
        /// Document set counterpart of UploadAttachmentsToListItem. It loads the list root folder's
        /// server-relative URL once, then saves each attachment locally and passes it to
        /// UploadFileToDocSet with isEmailFile false, so the profile's OverWrite setting decides
        /// how an existing file name is handled. fileFieldInfoList is applied as metadata to every
        /// uploaded attachment. cid: references are replaced with the DestinationUrl that the Copy
        /// service reports, used as it is.
        /// </summary>
        public static void UploadAttachmentsToDocSet(Profile profile, ClientContext context, Lorrevo.EmailSync.SPCopySvc.Copy copyService, ListItem item, MailItem mailItem, out string emailBody, List<Lorrevo.EmailSync.SPCopySvc.FieldInformation> fileFieldInfoList)
        {
            if (item == null)
            {
                throw new Exception(profile.OutlookFolderName + " mail item's id is null");
            }

            Web web = context.Site.OpenWebById(profile.SharePointListInfo.WebId);
            List list = web.Lists.GetById(profile.SharePointListInfo.ListId);
            // Only RootFolder is requested; its ServerRelativeUrl is read when each file is
            // uploaded.
            context.Load(list, myList => myList.RootFolder);
            context.ExecuteQuery();

            emailBody = mailItem.HTMLBody;

            foreach (Attachment attachment in mailItem.Attachments)
            {
                //skip images embeded in the html body
                string contentID = Utility.GetAttachmentContentID(attachment);
                if (String.IsNullOrEmpty(contentID) || !Utility.IsVmlIimage(emailBody, contentID))
                {
                    string fileName = string.Empty;
                    try
                    {
                        fileName = attachment.FileName;
                    }
                    catch
                    {
                        fileName = Guid.NewGuid().ToString("N");
                    }


                    //Rename the attachment to a better name
                    string newFileName = Utility.SanitizeFileName(fileName);

                    //Save attachment file to application local data path
                    string filePath = System.Windows.Forms.Application.LocalUserAppDataPath + @"\" + profile.ID + @"\" + newFileName;
                    attachment.SaveAsFile(filePath);

                    //upload attachment to SharePoint
                    string itemAttachmentUrl = UploadFileToDocSet(profile, context, copyService, filePath, newFileName, item, list.RootFolder.ServerRelativeUrl, fileFieldInfoList, false);

                    //replace html image source with filepath after the upload
                    if (!string.IsNullOrEmpty(itemAttachmentUrl) && !string.IsNullOrEmpty(contentID))
                    {
                        string newImgUrl = @"""" + itemAttachmentUrl + @"""";
                        string oldImgUrl = @"""" + @"cid:" + contentID + @"""";
                        emailBody = Regex.Replace(emailBody, Regex.Escape(oldImgUrl), newImgUrl.Replace("$", "$$"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    }
                }
            }
        }

        /// <summary>
        /// Saves the message as a Unicode .msg file named from the sanitized subject plus ".msg",
        /// then adds it as a list item attachment. Only OutOfMemoryException is caught here; other
        /// failures of SaveAs propagate to the caller, while upload failures are handled inside
        /// UploadFileToItem.
        /// </summary>
        public static void UploadEmailToListItem(Profile profile, Lorrevo.EmailSync.SPListSvc.Lists listService, ListItem item, MailItem mailItem)
        {
            if (item == null)
            {
                throw new Exception(profile.OutlookFolderName + " mail item's id is null");
            }

            string filePath = System.Windows.Forms.Application.LocalUserAppDataPath + @"\" + profile.ID + @"\" + Utility.SanitizeFileName(mailItem.Subject + @".msg");

            try
            {
                mailItem.SaveAs(filePath, OlSaveAsType.olMSGUnicode);

                // Computed from the same input as the local path, so it equals that path's file
                // name.
                string newFileName = Utility.SanitizeFileName(mailItem.Subject + @".msg");

                Utility.UploadFileToItem(profile, listService, filePath, newFileName, item.Id.ToString());
            }
            catch (OutOfMemoryException exp)
            {
                Logger.LogError("Failed to save mail item as eml file because: " + exp.Message);
                return;
            }
        }

        /// <summary>
        /// Saves the message as a Unicode .msg file and copies it into the document set folder with
        /// isEmailFile true. An existing file of the same name therefore always leads to a unique
        /// name, whatever OverWrite says. No exception is caught here.
        /// </summary>
        public static void UploadEmailToDocSet(Profile profile, ClientContext context, Lorrevo.EmailSync.SPCopySvc.Copy copyService, ListItem item, MailItem mailItem, List<Lorrevo.EmailSync.SPCopySvc.FieldInformation> fileFieldInfoList)
        {
            if (item == null)
            {
                throw new Exception(profile.OutlookFolderName + " mail item's id is null");
            }

            Web web = context.Site.OpenWebById(profile.SharePointListInfo.WebId);
            List list = web.Lists.GetById(profile.SharePointListInfo.ListId);
            context.Load(list, editedList => editedList.RootFolder);
            context.ExecuteQuery();

            string filePath = System.Windows.Forms.Application.LocalUserAppDataPath + @"\" + profile.ID + @"\" + Utility.SanitizeFileName(mailItem.Subject + @".msg");

            mailItem.SaveAs(filePath, OlSaveAsType.olMSGUnicode);

            string newFileName = Utility.SanitizeFileName(mailItem.Subject + @".msg");

            Utility.UploadFileToDocSet(profile, context, copyService, filePath, newFileName, item, list.RootFolder.ServerRelativeUrl, fileFieldInfoList, true);

        }

        /// <summary>
        /// Upload a file to an item's attachment folder
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="newFileName"></param>
        /// <param name="itemId"></param>
        public static string UploadFileToItem(Profile profile, Lorrevo.EmailSync.SPListSvc.Lists listService, string filePath, string newFileName, string itemId)
        {
            if (IsNullOrTrimEmpty(itemId))
            {
                throw new Exception(profile.OutlookFolderName + " mail item's id is null");
            }


            try
            {
                // The whole file is read into memory because the web service call takes the
                // content as a byte array.
                Byte[] fileBytes = File.ReadAllBytes(filePath);
                FileInfo fileInfo = new FileInfo(filePath);

                try
                {
                    // A first failure of any kind triggers one retry under a unique name built
                    // from the stem and FileInfo's extension. If the retry also fails, the outer
                    // catch logs and returns null. The finally deletes the local copy after either
                    // attempt.
                    return listService.AddAttachment(profile.SharePointListInfo.ListTitle, itemId, newFileName, fileBytes);
                }
                catch
                {
                    newFileName = Utility.CreateUniqueFileName(Path.GetFileNameWithoutExtension(newFileName), fileInfo.Extension);

                    return listService.AddAttachment(profile.SharePointListInfo.ListTitle, itemId, newFileName, fileBytes);
                }
                finally
                {
                    // Delete local file copy
                    File.Delete(filePath);
                }
            }
            catch (Exception exp)
            {
                Logger.LogError("Failed to uploaded file: [" + newFileName + "] to item id: " + itemId + " because: " + exp.Message + exp.StackTrace);
                return null;
            }

        }

        /// <summary>
        /// Upload a file to a document set
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="context"></param>
        /// <param name="copyService"></param>
        /// <param name="filePath"></param>
        /// <param name="newFileName"></param>
        /// <param name="item">parent item (e.g. a docset associated with an email)</param>
        /// <param name="listRootFolderRelativeUrl"></param>
        /// <returns></returns>
        public static string UploadFileToDocSet(Profile profile, ClientContext context, Lorrevo.EmailSync.SPCopySvc.Copy copyService, string filePath, string newFileName, ListItem item, string listRootFolderRelativeUrl, List<Lorrevo.EmailSync.SPCopySvc.FieldInformation> fileFieldInfoList, bool isEmailFile)
        {
            // Stays null unless the Copy service reports success. Callers therefore get null on
            // every failure except DestinationInvalid, which is rethrown.
            string fileCopyUrl = null;
            string relativeFolderUrl = string.Empty;
            // Unless SaveToRoot is set, files go into a subfolder named after the parent item's
            // DisplayName, which must already be loaded on the item.
            if (!profile.SaveToRoot)
            {
                relativeFolderUrl = item.DisplayName + "/";
            }

            try
            {
                Byte[] fileBytes = File.ReadAllBytes(filePath);
                FileInfo fileInfo = new FileInfo(filePath);

                // Only the scheme and host of the site URL are kept; the server-relative root
                // folder URL supplies the whole path.
                Uri uri = new Uri(profile.SharePointSiteUrl);
                string urlPrefix = uri.Scheme + @"://" + uri.Host;
                // Example: root folder "/sites/a/Mail", DisplayName "Budget" and file "q1.pdf"
                // give the path "/sites/a/Mail/Budget/q1.pdf" after the host prefix.
                // EscapeUriString percent-encodes characters such as spaces.
                string destinationUrl = Uri.EscapeUriString(urlPrefix + listRootFolderRelativeUrl + @"/" + relativeFolderUrl + newFileName);

                string fileToCheckLocation = listRootFolderRelativeUrl + @"/" + relativeFolderUrl + newFileName;
                // An email file gets a unique name whenever a file already exists at that path. An
                // attachment gets one only when the profile does not overwrite; with OverWrite on,
                // it is sent to the same URL. The existence check uses the unescaped
                // server-relative path.
                if ((isEmailFile && SharePointFileExists(profile, context, fileToCheckLocation)) ||
                    (!isEmailFile && !profile.OverWrite && SharePointFileExists(profile, context, fileToCheckLocation)))
                {
                    // The unique name is built by CreateUniqueFileName as stem, underscore, Guid,
                    // extension.
                    destinationUrl = urlPrefix + listRootFolderRelativeUrl + @"/" + relativeFolderUrl + Utility.CreateUniqueFileName(Path.GetFileNameWithoutExtension(newFileName), fileInfo.Extension);
                }

                string[] destinationUrls = { destinationUrl };

                Lorrevo.EmailSync.SPCopySvc.FieldInformation[] fieldInfoArray = null;

                // With no metadata, a single empty FieldInformation is passed instead of an empty
                // array.
                if (fileFieldInfoList == null || fileFieldInfoList.Count == 0)
                {
                    fieldInfoArray = new Lorrevo.EmailSync.SPCopySvc.FieldInformation[] { new Lorrevo.EmailSync.SPCopySvc.FieldInformation() };
                }
                else
                {
                    fieldInfoArray = fileFieldInfoList.ToArray();
                }

                Lorrevo.EmailSync.SPCopySvc.CopyResult[] results;
                // Only a zero return with at least one result leads to reading a result;
                // results[0] belongs to the single destination URL.
                uint copyResult = copyService.CopyIntoItems(newFileName, destinationUrls, fieldInfoArray, fileBytes, out results);
                if (copyResult == 0 && results.Length > 0)
                {
                    Lorrevo.EmailSync.SPCopySvc.CopyResult cpResult = results[0];
                    if (cpResult.ErrorMessage == null)
                    {
                        fileCopyUrl = cpResult.DestinationUrl;
                    }
                    else
                    {
                        Logger.LogError("Failed to copy file to destination: [" + destinationUrl + "] because: [ " + cpResult.ErrorCode.ToString() + @" ] : " + cpResult.ErrorMessage);
                        // DestinationInvalid is escalated by throwing. The catch below recognizes
                        // it by its name in the message and rethrows it, while other result errors
                        // just leave the URL null.
                        if (cpResult.ErrorCode == Lorrevo.EmailSync.SPCopySvc.CopyErrorCode.DestinationInvalid)
                        {
                            throw new Exception(cpResult.ErrorCode.ToString() + " : " + cpResult.ErrorMessage + " . The destination maybe either invalid for some reason or existing already, please contact support.");

                        }
                    }
                }
                else
                {
                    Logger.LogError("Failed to copy file to destination: [" + destinationUrl + "] because: [ " + copyResult + @" ]");
                }


                return fileCopyUrl;
            }
            catch (Exception exp)
            {
                // Matching on the message text is what separates DestinationInvalid from every
                // other failure, which is logged and turned into null.
                if (exp.Message.Contains(Lorrevo.EmailSync.SPCopySvc.CopyErrorCode.DestinationInvalid.ToString()))
                {
                    throw exp;
                }

                Logger.LogError("Failed to copy file: [" + newFileName + "] to destination: [" + relativeFolderUrl + "] because: " + exp.Message + exp.StackTrace);
                return null;
            }
            finally
            {
                // Delete local file copy
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Checks for a file at a server-relative URL in the profile's web. Any error during the
        /// request counts as the file not existing, and UploadFileToDocSet then keeps the plain
        /// name.
        /// </summary>
        private static bool SharePointFileExists(Profile profile, ClientContext context, string serverRelativeUrl)
        {
            try
            {
                Microsoft.SharePoint.Client.Web web = context.Site.OpenWebById(profile.SharePointListInfo.WebId);
                Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativeUrl(serverRelativeUrl);
                context.Load(file);
                context.ExecuteQuery();

                return file.Exists;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scans the plain-text body line by line for "Label: value" pairs and writes each value
        /// whose label is a key of fieldNameTable into the mapped field. The label is the text
        /// before the first colon and the value is the rest, both trimmed, so "Ref: A:12" gives
        /// label "Ref" and value "A:12". Each matched line is saved with its own Update and
        /// ExecuteQuery, so five mapped labels mean five requests. A failing line is logged and
        /// scanning continues.
        /// </summary>
        public static void ParseEmailBody(ClientContext context, Dictionary<string, string> fieldNameTable, MailItem mailItem, ListItem item)
        {
            try
            {
                if (context == null)
                {
                    Logger.LogError("ParseEmailBody input context is null");
                    return;
                }
                if (fieldNameTable == null || fieldNameTable.Count == 0)
                {
                    Logger.LogError("ParseEmailBody input customMap is null or empty");
                    return;
                }
                if (mailItem == null)
                {
                    Logger.LogError("ParseEmailBody input mailItem is null");
                    return;
                }
                if (item == null)
                {
                    Logger.LogError("ParseEmailBody input item is null");
                    return;
                }

                StringReader bodyReader = new StringReader(mailItem.Body);
                string strBodyLine = null;
                while ((strBodyLine = bodyReader.ReadLine()) != null)
                {
                    if (strBodyLine.Contains(":"))
                    {
                        int midIndex = strBodyLine.IndexOf(':');
                        // A colon in the first position (no label) or the last position (no value)
                        // makes the line be skipped.
                        if (midIndex > 0)
                        {
                            if (midIndex < strBodyLine.Length - 1)
                            {
                                try
                                {
                                    string labelString = strBodyLine.Substring(0, midIndex).Trim();
                                    string valueString = strBodyLine.Substring(midIndex + 1).Trim();

                                    // Removing the matches can leave an empty value, which the
                                    // check below then skips.
                                    valueString = Regex.Replace(valueString, Constant.XmlProhibited, "", RegexOptions.IgnoreCase);

                                    if (!string.IsNullOrEmpty(labelString) && !string.IsNullOrEmpty(valueString))
                                    {
                                        // The label lookup uses the dictionary's own key comparer.
                                        if (fieldNameTable.Keys.Contains(labelString))
                                        {
                                            string fieldInternalName = fieldNameTable[labelString];
                                            if (!string.IsNullOrEmpty(fieldInternalName))
                                            {
                                                item.ParseAndSetFieldValue(fieldInternalName, valueString);
                                                // Saving per line means values from earlier lines
                                                // stay saved even if a later line fails.
                                                item.Update();
                                                context.ExecuteQuery();

                                                Logger.LogVerbose("Set field: " + item.Id + "," + fieldInternalName + " to new value: " + valueString);
                                            }

                                        }
                                    }
                                }
                                catch (Exception exp)
                                {
                                    Logger.LogError("Error occured while parsing email body: " + exp.Message + exp.StackTrace);
                                }
                            }
                        }

                    }

                }
            }
            catch (Exception exp)
            {
                Logger.LogError("Error occured while parsing email body: " + exp.Message + exp.StackTrace);
            }
        }

        #region GUI Feedback

        /// <summary>
        ///  Display an error message to the user
        /// </summary>
        public static DialogResult ShowError(string message)
        {
            Logger.LogError(message);
            // Shows OK and Cancel buttons and returns the button the user picks.
            return MessageBox.Show(message, Constant.ProductName, MessageBoxButtons.OKCancel, MessageBoxIcon.Error);
        }

        /// <summary>
        ///  Display an error message to the user
        /// </summary>
        public static DialogResult ShowError(Exception expt)
        {
            // Logs both the message and the stack trace, but shows only the message.
            Logger.LogError(expt.Message + expt.StackTrace);
            return MessageBox.Show(expt.Message, Constant.ProductName, MessageBoxButtons.OKCancel, MessageBoxIcon.Error);
        }

        /// <summary>
        ///  Display a warning message to the user
        /// </summary>
        public static DialogResult ShowWarning(string message)
        {
            Logger.LogError(message);
            return MessageBox.Show(message, Constant.ProductName, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
        }

        /// <summary>
        ///  Display a question to the user
        /// </summary>
        public static DialogResult ShowQuestion(string message)
        {
            return MessageBox.Show(message, Constant.ProductName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        }

        /// <summary>
        /// Display an information message to the user
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static DialogResult ShowInfo(string message)
        {
            return MessageBox.Show(message, Constant.ProductName, MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
        }

        /// <summary>
        ///  Display help in a browser
        /// </summary>
        public static void StartBrowser(ref Process process, string url)
        {
            try
            {
                // Starts Internet Explorer by executable name with the URL and hands the started
                // Process back through process. A failure to start is shown in an error dialog.
                process = Process.Start(@"IExplore.exe", url);
            }
            catch (Exception expt)
            {
                ShowError(expt.Message);
                Logger.LogError(expt.Message + expt.StackTrace);
            }
        }

        #endregion

        /// <summary>
        /// Cuts the body to MaxEmailSize characters; null or blank input is returned unchanged.
        /// </summary>
        public static string TruncateBody(string emailBody)
        {
            if (IsNullOrTrimEmpty(emailBody))
            {
                return emailBody;
            }

            if (emailBody.Length > MaxEmailSize)
            {
                return emailBody.Substring(0, MaxEmailSize);
            }

            return emailBody;
        }

        /// <summary>
        /// Tells whether adding emailBody to the field's current text would reach MaxEmailSize,
        /// that is, whether stored length plus new length is at least the limit. Example: 1,500,000
        /// stored and 600,000 new make 2,100,000, so the result is true. A null item, a blank body,
        /// or a null or non-string stored value gives false. A blank field name, or a field not
        /// among the loaded FieldValues, throws.
        /// </summary>
        public static bool IsItemFull(ListItem item, string fieldInternalName, string emailBody)
        {
            if (item == null)
            {
                return false;
            }
            if (IsNullOrTrimEmpty(fieldInternalName))
            {
                throw new Exception("Input fieldInternalName is null or empty");
            }
            if (IsNullOrTrimEmpty(emailBody))
            {
                return false;
            }

            if (item.FieldValues.Keys.Contains(fieldInternalName))
            {
                string oldValue = item[fieldInternalName] as string;
                if (oldValue == null)
                {
                    return false;
                }

                if (oldValue.Length + emailBody.Length < MaxEmailSize)
                {
                    return false;
                }

                return true;
            }

            throw new Exception("Item does not contain field: " + fieldInternalName);
        }

        /// <summary>
        /// gets SMTP email address of a mail sender
        /// </summary>
        /// <param name="mail">An Outlook MailItem property</param>
        /// <returns>SMTP address of the sender of the e-mail</returns>
        public static string GetSenderSMTPAddress(MailItem mail, Application application)
        {
            // Binary entry ID of the sender, which is converted to a string and resolved through
            // the session's address book below.
            const string PR_SENDER_ENTRYID = "http://schemas.microsoft.com/mapi/proptag/0x0C190102";

            if (mail == null || application == null)
            {
                return null;
            }

            try
            {
                // For senders of type "EX", the address comes from the address book. Exchange
                // users and remote users give their PrimarySmtpAddress, and any other entry is
                // asked for its SMTP address property. Other sender types return
                // SenderEmailAddress as stored.
                if (mail.SenderEmailType == "EX")
                {
                    PropertyAccessor pa = mail.PropertyAccessor;
                    string entryID = pa.BinaryToString(pa.GetProperty(PR_SENDER_ENTRYID));
                    AddressEntry sender = application.Session.GetAddressEntryFromID(entryID);
                    if (sender == null)
                    {
                        return null;
                    }

                    if (sender.AddressEntryUserType == OlAddressEntryUserType.olExchangeUserAddressEntry || sender.AddressEntryUserType == OlAddressEntryUserType.olExchangeRemoteUserAddressEntry)
                    {
                        ExchangeUser exchUser = sender.GetExchangeUser();
                        if (exchUser != null)
                        {
                            return exchUser.PrimarySmtpAddress;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        return sender.PropertyAccessor.GetProperty(PR_SMTP_ADDRESS) as string;
                    }
                }
                else
                {
                    return mail.SenderEmailAddress;
                }
            }
            catch
            {
                // Every exception, such as a property that cannot be read, yields null without
                // being logged.
                return null;
            }
        }

        public static string GetRecipientSMTPAddress(Recipient recip)
        {
            try
            {
                if (recip == null)
                {
                    return null;
                }

                // Unresolved recipients return null without any property read; for resolved ones
                // the SMTP address property is read directly, and failures are logged and give
                // null.
                if (!recip.Resolved)
                {
                    return null;
                }

                PropertyAccessor pa = recip.PropertyAccessor;

                return pa.GetProperty(PR_SMTP_ADDRESS) as string;
            }
            catch (Exception exp)
            {
                Logger.LogError(exp.Message + exp.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Returns the Internet message ID with surrounding whitespace and angle brackets removed;
        /// for example "&lt;abc@x&gt;" becomes "abc@x". When that property is empty, the send
        /// time's tick count is used as text instead. Read failures are logged and give null.
        /// TryUpdateSPItem stores the result through MergeMailIdFieldValue.
        /// </summary>
        public static string GetEmailID(MailItem mailItem)
        {
            if (mailItem == null)
            {
                return null;
            }

            try
            {
                string messageId = mailItem.PropertyAccessor.GetProperty(Constant.PrInternetMessageId) as string;
                if (!string.IsNullOrEmpty(messageId))
                {
                    return messageId.Trim().TrimStart('<').TrimEnd('>');
                }
                else
                {
                    return mailItem.SentOn.Ticks.ToString();
                }
            }
            catch (Exception exp)
            {
                Logger.LogError(exp.Message + exp.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// True for null, empty or whitespace-only strings, since Trim removes all whitespace.
        /// </summary>
        public static bool IsNullOrTrimEmpty(string value)
        {
            if (value == null)
            {
                return true;
            }

            if (value.Trim().Length == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the date's fields as yyyy-MM-ddTHH:mm:ssZ with fixed-width numbers and no
        /// fractions of a second. The fields are copied as they are, without looking at Kind.
        /// Example: 5 seconds past 9:07 in the morning gives ...T09:07:05Z.
        /// </summary>
        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dtValue)
        {
            StringBuilder sbDateTime = new StringBuilder();

            // Add the year, month, day, and time.                  
            sbDateTime.Append(dtValue.Year.ToString("0000"));
            sbDateTime.Append("-");
            sbDateTime.Append(dtValue.Month.ToString("00"));
            sbDateTime.Append("-");
            sbDateTime.Append(dtValue.Day.ToString("00"));
            sbDateTime.Append("T");
            sbDateTime.Append(dtValue.Hour.ToString("00"));
            sbDateTime.Append(":");
            sbDateTime.Append(dtValue.Minute.ToString("00"));
            sbDateTime.Append(":");
            sbDateTime.Append(dtValue.Second.ToString("00"));
            sbDateTime.Append("Z");

            return sbDateTime.ToString();
        }

        /// <summary>
        /// Creates a folder item of the profile's content type, named after the subject with dots
        /// turned into spaces and cut to 123 characters. If that attempt fails for any reason, it
        /// retries once with CreateUniqueDocSetName's name; a second failure propagates. The new
        /// item's ID is then used to set the last refresh field.
        /// </summary>
        public static ListItem CreateDocumentSet(Profile profile, ClientContext context, Lorrevo.EmailSync.SPListSvc.Lists listService, MailItem mailItem)
        {
            Web web = context.Site.OpenWebById(profile.SharePointListInfo.WebId);
            List list = web.Lists.GetById(profile.SharePointListInfo.ListId);

            ListItem docSetItem = null;

            ListItemCreationInformation newItem = new ListItemCreationInformation();
            // Folder as the underlying type makes the new item a folder that UploadFileToDocSet
            // can place files in.
            newItem.UnderlyingObjectType = FileSystemObjectType.Folder;

            try
            {
                newItem.LeafName = Utility.SanitizeFileNameWithoutExtension(mailItem.Subject, 123);
                docSetItem = list.AddItem(newItem);
                // The document library queries in this class filter on this same content type ID.
                docSetItem["ContentTypeId"] = profile.ContentTypeInfo.Id;
                docSetItem.Update();
                context.ExecuteQuery();
            }
            catch (Exception exp)
            {
                Logger.LogError(exp.Message + exp.StackTrace);
                newItem.LeafName = Utility.CreateUniqueDocSetName(Utility.SanitizeFileNameWithoutExtension(mailItem.Subject, 123));
                docSetItem = list.AddItem(newItem);
                docSetItem["ContentTypeId"] = profile.ContentTypeInfo.Id;
                docSetItem.Update();
                context.ExecuteQuery();
            }

            Utility.UpdateDocSetLastRefresh(profile, listService, docSetItem.Id.ToString());

            return docSetItem;
        }

        /// <summary>
        /// Sets the item's last refresh field to one day after now through a Lists web service
        /// batch. The batch XML is a format string with {0} for the ID and {1} for the timestamp.
        /// It is loaded into an XmlDocument so the Batch element can be passed as a node. Errors
        /// are only logged.
        /// </summary>
        public static void UpdateDocSetLastRefresh(Profile profile, Lorrevo.EmailSync.SPListSvc.Lists listService, string docSetId)
        {
            try
            {
                StringBuilder sbBatch = new StringBuilder(@"<Batch OnError=""Continue""><Method ID=""1"" Cmd=""Update""><Field Name=""ID"">");
                sbBatch.Append(@"{0}</Field><Field Name=""" + Constant.LastRefreshFieldName + @""">");
                sbBatch.Append(@"{1}</Field></Method></Batch>");

                // Example: called at 10:00 on day D, the timestamp is 10:00 on day D+1 in the ISO
                // form of CreateISO8601DateTimeFromSystemDateTime.
                string timeStamp = Utility.CreateISO8601DateTimeFromSystemDateTime(System.DateTime.Now + TimeSpan.FromDays(1));
                string xmlUpdateBatch = string.Format(sbBatch.ToString(), docSetId, timeStamp);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlUpdateBatch);
                XmlNode batch = doc.SelectSingleNode("Batch");


                listService.UpdateListItems(profile.SharePointListInfo.ListTitle, batch);
            }
            catch (Exception exp)
            {
                Logger.LogError(exp.Message + exp.StackTrace);
            }
        }

        /// <summary>
        /// Builds a client context for the profile's web URL. For Office 365 profiles, a claims
        /// helper built from the profile's user name and password is attached to
        /// ExecutingWebRequest, so its handler runs before every request the context sends.
        /// </summary>
        public static Microsoft.SharePoint.Client.ClientContext GetSharePointContext(Profile profile)
        {
            Microsoft.SharePoint.Client.ClientContext context = new Microsoft.SharePoint.Client.ClientContext(profile.SharePointWebUrl);
            // RequestTimeout is in milliseconds, so each request may take up to 30 seconds.
            context.RequestTimeout = 30000;

            if (profile.IsOffice365)
            {
                Lorrevo.EmailSync.MsOnlineClaimsHelper claimsHelper = new Lorrevo.EmailSync.MsOnlineClaimsHelper(profile.SharePointWebUrl, profile.UserName, profile.Password);
                context.ExecutingWebRequest += new EventHandler<WebRequestEventArgs>(claimsHelper.ClientContext_ExecutingWebRequest);
            }

            return context;
        }

        /// <summary>
        /// Points the Lists web service proxy at the web's _vti_bin endpoint with the current
        /// Windows user's default credentials. Office 365 profiles also get a cookie container from
        /// a new claims helper, fetched once when the proxy is built.
        /// </summary>
        public static Lorrevo.EmailSync.SPListSvc.Lists GetSharePointListService(Profile profile)
        {
            Lorrevo.EmailSync.SPListSvc.Lists listService = new Lorrevo.EmailSync.SPListSvc.Lists();
            listService.Url = profile.SharePointWebUrl + @"/_vti_bin/Lists.asmx";
            listService.Credentials = System.Net.CredentialCache.DefaultCredentials;
            if (profile.IsOffice365)
            {
                Lorrevo.EmailSync.MsOnlineClaimsHelper claimsHelper = new Lorrevo.EmailSync.MsOnlineClaimsHelper(profile.SharePointWebUrl, profile.UserName, profile.Password);
                listService.CookieContainer = claimsHelper.GetCookieContainer();
            }

            return listService;
        }

        /// <summary>
        /// Sets up the Copy web service proxy used by UploadFileToDocSet in the same way as
        /// GetSharePointListService.
        /// </summary>
        public static Lorrevo.EmailSync.SPCopySvc.Copy GetSharePointCopyService(Profile profile)
        {
            Lorrevo.EmailSync.SPCopySvc.Copy copyService = new Lorrevo.EmailSync.SPCopySvc.Copy();
            copyService.Url = profile.SharePointWebUrl + @"/_vti_bin/Copy.asmx";
            copyService.Credentials = System.Net.CredentialCache.DefaultCredentials;

            if (profile.IsOffice365)
            {
                Lorrevo.EmailSync.MsOnlineClaimsHelper claimsHelper = new Lorrevo.EmailSync.MsOnlineClaimsHelper(profile.SharePointWebUrl, profile.UserName, profile.Password);
                copyService.CookieContainer = claimsHelper.GetCookieContainer();
            }

            return copyService;
        }
    }
}
