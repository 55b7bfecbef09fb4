/*
 * Holds one sync configuration: the mail folders to read, the SharePoint site, list and content
 * type to write to, a mapping for each mail field, a schedule, credentials and behaviour flags.
 * The constructor creates every nested info object, so a fresh profile never has null nested
 * members. Copy relies on that. It assigns scalar values directly, but fills the target's existing
 * nested objects through each type's own static Copy. A target should therefore come from the
 * constructor or be otherwise fully populated.
 */
using System;

namespace Lorrevo.EmailSync
{
    public class Profile
    {
        public Profile()
        {
            // Each new profile gets a new GUID string as its ID, but Copy overwrites it, so a
            // target ends up with the source's ID rather than its own.
            ID = Guid.NewGuid().ToString();
            // These instances exist up front because Copy passes the target's nested objects into
            // the nested Copy methods instead of replacing them.
            OutlookFolderInfo = new OutlookFolderInfo();
            OutlookSentFolderInfo = new OutlookFolderInfo();
            SharePointListInfo = new ListInfo();
            ContentTypeInfo = new ContentTypeInfo();
            SubjectFieldInfo = new FieldInfo();
            BodyFieldInfo = new FieldInfo();
            FromFieldInfo = new FieldInfo();
            ToFieldInfo = new FieldInfo();
            CcFieldInfo = new FieldInfo();
            BccFieldInfo = new FieldInfo();
            EmailIdFieldInfo = new FieldInfo();
            ThreadIdFieldInfo = new FieldInfo();
            ThreadTopicFieldInfo = new FieldInfo();
            DomainFieldInfo = new FieldInfo();
            SenderNameFieldInfo = new FieldInfo();
            ReceivedFieldInfo = new FieldInfo();
            SentFieldInfo = new FieldInfo();
            // The default schedule is one minute: TimeSpan(0, 1, 0) is 60 seconds, which is
            // 600,000,000 ticks, and its text form is "00:01:00".
            ScheduleTicks = new TimeSpan(0, 1, 0).Ticks;
            ScheduleText = new TimeSpan(0, 1, 0).ToString();
        }

        public string ID { get; set; }

        public string OutlookFolderName { get; set; }
        public string OutlookSentFolderName { get; set; }
        public string SharePointSiteUrl { get; set; }
        public string SharePointWebUrl { get; set; }
        public string SharePointListName { get; set; }
        /// <summary>
        /// ScheduleTicks and ScheduleText are separate properties, and nothing in this class keeps
        /// them in step. Setting one leaves the other unchanged.
        /// </summary>
        public Int64 ScheduleTicks { get; set; }
        public string ScheduleText { get; set; }

        /// <summary>
        /// The sent folder and the main folder each have their own OutlookFolderInfo instance, so
        /// the two can be configured independently.
        /// </summary>
        public OutlookFolderInfo OutlookFolderInfo { get; set; }
        public OutlookFolderInfo OutlookSentFolderInfo { get; set; }
        public ListInfo SharePointListInfo { get; set; }
        public ContentTypeInfo ContentTypeInfo { get; set; }

        public FieldInfo SubjectFieldInfo { get; set; }
        public FieldInfo BodyFieldInfo { get; set; }
        public FieldInfo FromFieldInfo { get; set; }
        public FieldInfo ToFieldInfo { get; set; }
        public FieldInfo CcFieldInfo { get; set; }
        public FieldInfo BccFieldInfo { get; set; }
        public FieldInfo EmailIdFieldInfo { get; set; }
        public FieldInfo ThreadIdFieldInfo { get; set; }
        public FieldInfo ThreadTopicFieldInfo { get; set; }
        public FieldInfo DomainFieldInfo { get; set; }
        public FieldInfo SenderNameFieldInfo { get; set; }
        public FieldInfo ReceivedFieldInfo { get; set; }
        public FieldInfo SentFieldInfo { get; set; }

        public bool IsOffice365 { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool SaveSubject { get; set; }
        public bool SaveBody { get; set; }
        public bool SaveTo { get; set; }
        public bool SaveFrom { get; set; }
        public bool SaveCc { get; set; }
        public bool SaveBcc { get; set; }
        public bool MergeByThread { get; set; }
        public bool SaveAttachments { get; set; }
        public bool OverWrite { get; set; }
        public bool SaveEmailAsFile { get; set; }
        public bool ParseEmailBody { get; set; }
        public uint TemplateID { get; set; }
        public bool SaveToRoot { get; set; }

        /// <summary>
        /// Overwrites every property of t with the value from s, where s is the source and t is the
        /// target. If either is null, the first assignment throws a NullReferenceException.
        /// </summary>
        public static void Copy(Profile s, Profile t)
        {
            t.ID = s.ID;
            t.OutlookFolderName = s.OutlookFolderName;
            t.OutlookSentFolderName = s.OutlookSentFolderName;
            t.SharePointSiteUrl = s.SharePointSiteUrl;
            t.SharePointWebUrl = s.SharePointWebUrl;
            t.SharePointListName = s.SharePointListName;
            t.ScheduleTicks = s.ScheduleTicks;
            t.ScheduleText = s.ScheduleText;
            // Nested objects are not reassigned, so t keeps its own instances and only their
            // contents are updated by each type's Copy. A null nested member on t is passed
            // straight into those calls.
            OutlookFolderInfo.Copy(s.OutlookFolderInfo, t.OutlookFolderInfo);
            OutlookFolderInfo.Copy(s.OutlookSentFolderInfo, t.OutlookSentFolderInfo);
            ListInfo.Copy(s.SharePointListInfo, t.SharePointListInfo);
            ContentTypeInfo.Copy(s.ContentTypeInfo, t.ContentTypeInfo);
            FieldInfo.Copy(s.SubjectFieldInfo, t.SubjectFieldInfo);
            FieldInfo.Copy(s.BodyFieldInfo, t.BodyFieldInfo);
            FieldInfo.Copy(s.FromFieldInfo, t.FromFieldInfo);
            FieldInfo.Copy(s.ToFieldInfo, t.ToFieldInfo);
            FieldInfo.Copy(s.CcFieldInfo, t.CcFieldInfo);
            FieldInfo.Copy(s.BccFieldInfo, t.BccFieldInfo);
            FieldInfo.Copy(s.EmailIdFieldInfo, t.EmailIdFieldInfo);
            FieldInfo.Copy(s.ThreadIdFieldInfo, t.ThreadIdFieldInfo);
            FieldInfo.Copy(s.ThreadTopicFieldInfo, t.ThreadTopicFieldInfo);
            FieldInfo.Copy(s.DomainFieldInfo, t.DomainFieldInfo);
            FieldInfo.Copy(s.SenderNameFieldInfo, t.SenderNameFieldInfo);
            FieldInfo.Copy(s.ReceivedFieldInfo, t.ReceivedFieldInfo);
            FieldInfo.Copy(s.SentFieldInfo, t.SentFieldInfo);
            // Credentials and flags are copied by plain assignment, so the target holds the same
            // string references as the source.
            t.IsOffice365 = s.IsOffice365;
            t.UserName = s.UserName;
            t.Password = s.Password;
            t.SaveSubject = s.SaveSubject;
            t.SaveBody = s.SaveBody;
            t.SaveTo = s.SaveTo;
            t.SaveFrom = s.SaveFrom;
            t.SaveCc = s.SaveCc;
            t.SaveBcc = s.SaveBcc;
            t.MergeByThread = s.MergeByThread;
            t.SaveAttachments = s.SaveAttachments;
            t.OverWrite = s.OverWrite;
            t.SaveEmailAsFile = s.SaveEmailAsFile;
            t.ParseEmailBody = s.ParseEmailBody;
            // TemplateID is the last value with a non-boolean type, and it is copied as-is.
            t.TemplateID = s.TemplateID;
            t.SaveToRoot = s.SaveToRoot;
        }
    }
}
