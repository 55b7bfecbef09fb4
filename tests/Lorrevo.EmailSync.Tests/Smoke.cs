using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Lorrevo.EmailSync;
using Microsoft.SharePoint.Client;
using Xunit;

public class Smoke
{
    [Fact]
    public void Works()
    {
        using (SharePointServer.Server server = SharePointServer.Server.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml")))
        {
            Console.WriteLine("cfg " + ConfigurationManager.AppSettings["MsOnlineStsUrl"]);
            Profile p = new Profile();
            p.SharePointWebUrl = "http://127.0.0.1:8383/sites/mail";
            p.SharePointSiteUrl = "http://127.0.0.1:8383/sites/mail";
            p.SharePointListInfo.WebId = new Guid("6f1b0a4e-2c7d-4f3b-9a51-0d2e8c1b7a01");
            p.SharePointListInfo.ListId = new Guid("1d4e2f60-8b3a-4c9e-a7f1-5e6d7c8b9a02");
            p.SharePointListInfo.ListTitle = "Mail";
            ClientContext ctx = Utility.GetSharePointContext(p);
            Field f = Utility.GetFieldByInternalName(ctx, p.SharePointListInfo.WebId, p.SharePointListInfo.ListId, "Title");
            Assert.Equal("Title", f.InternalName);
            Field n = Utility.CreateTextField(ctx, p.SharePointListInfo.WebId, p.SharePointListInfo.ListId, "Mail ID", "EmailMailId", "TRUE", "TRUE", "TRUE");
            Assert.Equal("Mail ID", n.Title);
            Web web = ctx.Site.OpenWebById(p.SharePointListInfo.WebId);
            List list = web.Lists.GetById(p.SharePointListInfo.ListId);
            ListItem item = list.AddItem(new ListItemCreationInformation());
            item["Title"] = "hello";
            item["EmailMailId"] = "abc@x";
            item.Update();
            ctx.ExecuteQuery();
            Assert.Equal(1, item.Id);
            Assert.True(Utility.FindMailItemInSPList(p, ctx, "abc@x"));
            ListItem got = Utility.GetListItemById(p, ctx, "1");
            Assert.Equal("hello", got.DisplayName);
            var svc = Utility.GetSharePointListService(p);
            string url = svc.AddAttachment("Mail", "1", "a.txt", new byte[] { 1, 2 });
            Console.WriteLine("url " + url);
            var table = Utility.GetListItemAttachmentTable(p, svc, got);
            Console.WriteLine(string.Join(",", table.Select(kv => kv.Key + "=" + kv.Value)));
            Assert.Single(table);
        }
    }
}
