using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Webform.BLL.Managers;
using Webform.BLL.Models;
using Xunit;

namespace Meldevia.Tests
{
    public class WebformTests
    {
        /// <summary>
        /// Used both for the app-only context in Save and for the ClientContext the tests read
        /// with, so both work on the same web.
        /// </summary>
        private const string Hr = "https://contoso.sharepoint.com/sites/hr";

        /// <summary>
        /// Each field gets its own column in the single row, so the field order when loading back
        /// equals the argument order. The list title 'Contact form' is what the tests look the list
        /// up by.
        /// </summary>
        private static WebformDto Form(string fileName, params FieldJson[] fields)
        {
            return new WebformDto
            {
                FileName = fileName,
                SpHostUrl = Hr,
                WebServerRelativeUrl = "/sites/hr",
                list = new ListJson { Title = "Contact form", IsChecked = true, Hidden = false },
                Rows = new List<WebFormRow> { new WebFormRow { Columns = fields.Select(f => new WebFormColumn { Fields = new List<FieldJson> { f } }).ToList() } }
            };
        }

        private static void Save(WebformDto form)
        {
            // The using block disposes the context even when SaveForm throws, as it does for the
            // missing-web form.
            using (var ctx = Ioc.Resolve<ISharepointContextFactory>().GetAppOnlyClientContext(Hr))
            {
                Ioc.Resolve<WebformManager>().SaveForm(form, ctx);
            }
        }

        // The list's own columns (not SharePoint's built-in ones): internal name, title and type.
        private static string[] Columns(List list)
        {
            // Any field outside this set counts as a form column. The expected arrays therefore
            // name only form fields, in the order the list holds them.
            var builtIn = new[] { "Title", "Created", "Modified", "Author", "Editor", "ID", "_UIVersionString", "ContentTypeId", "ContentType", "UniqueId", "FileLeafRef", "_ModerationStatus" };
            return list.Fields.Where(f => !builtIn.Contains(f.InternalName)).Select(f => f.InternalName + "|" + f.Title + "|" + f.TypeAsString).ToArray();
        }

        [Fact]
        public void ASavedFormHasItsListAndColumnsAndLoadsBack()
        {
            TestProgram.Start();
            SharePointStandIn.Reload();
            var file = "webforms/" + Guid.NewGuid().ToString("N") + ".xml";
            Save(Form(file,
                new FieldJson { type = "text", label = "Full name" },
                new FieldJson { type = "number", label = "Age", min = 18, max = 99 },
                new FieldJson { type = "select", label = "Topic", options = new[] { new FieldOptionJson { name = "Sales" }, new FieldOptionJson { name = "Support" } } },
                new FieldJson { type = "datetime", label = "When", properties = "{\"dateonly\":true}" },
                new FieldJson { type = "checkbox" },
                new FieldJson { type = "attachment", label = "Files" },
                new FieldJson { type = "html", label = "<p>Thanks</p>" }));

            using (var ctx = new ClientContext(Hr))
            {
                var list = ctx.Web.Lists.GetByTitle("Contact form");
                // Seven fields go in but only five columns come out: the attachment and html
                // fields get none. Internal names come from the field type and titles from the
                // labels. The unlabelled checkbox takes 'Boolean' as its title as well.
                Assert.Equal(new[] { "Text|Full name|Text", "Number|Age|Number", "Choice|Topic|Choice", "DateTime|When|DateTime", "Boolean|Boolean|Boolean" }, Columns(list));
                Assert.Equal(new[] { "Sales", "Support" }, ((FieldChoice)list.Fields.GetByInternalNameOrTitle("Topic")).Choices);
                var age = (FieldNumber)list.Fields.GetByInternalNameOrTitle("Age");
                Assert.Equal(new[] { 18d, 99d }, new[] { age.MinimumValue, age.MaximumValue });
                Assert.Equal(DateTimeFieldFormatType.DateOnly, ((FieldDateTime)list.Fields.GetByInternalNameOrTitle("When")).DisplayFormat);
                var title = list.Fields.GetByInternalNameOrTitle("Title");
                // Besides the form columns, the save hides the list's own Title field and makes it
                // optional. The default view shows Edit in place of LinkTitle.
                Assert.True(title.Hidden && !title.Required);
                Assert.Contains("Edit", list.DefaultView.ViewFields);
                Assert.DoesNotContain("LinkTitle", list.DefaultView.ViewFields);

                var loaded = Ioc.Resolve<WebformManager>().LoadWebform(file);
                var fields = loaded.Rows.Single().Columns.SelectMany(c => c.Fields).ToList();
                Assert.Equal(new[] { "Full name", "Age", "Topic", "When", null, "Files", "<p>Thanks</p>" }, fields.Select(f => f.label));
                // LoadWebform returns each field with id set to the Id of the column made for it,
                // and with its other settings such as max kept.
                Assert.Equal(list.Fields.GetByInternalNameOrTitle("Age").Id.ToString(), fields[1].id);
                Assert.Equal(99d, fields[1].max);
                Assert.Equal("Support", fields[2].options[1].name);
                // The attachment field gets a GUID id though it has no column, while the html
                // field stays without an id.
                Assert.True(Guid.TryParse(fields[5].id, out _));
                Assert.Null(fields[6].id);
                Assert.Equal("Contact form", loaded.list.Title);

                // LoadFields gives the same fields as a JSON array, ids in the same order.
                // properties comes back as the raw string the form sent.
                var json = JArray.Parse(Ioc.Resolve<WebformManager>().LoadFields(file));
                Assert.Equal(fields.Select(f => f.id), json.Select(f => (string)f["id"]));
                Assert.Equal("{\"dateonly\":true}", (string)json[3]["properties"]);
            }

            SharePointStandIn.Reload();
        }

        [Fact]
        public void AFormWhoseWebIsMissingFailsAndIsNotSaved()
        {
            TestProgram.Start();
            var file = "webforms/" + Guid.NewGuid().ToString("N") + ".xml";
            var form = Form(file, new FieldJson { type = "text", label = "Full name" });
            form.WebServerRelativeUrl = "/sites/hr/gone";
            Assert.ThrowsAny<Exception>(() => Save(form));
            Assert.Empty(Ioc.Resolve<WebformManager>().LoadWebform(file).Rows);
        }

        [Fact]
        public void AFormNotSavedLoadsEmpty()
        {
            TestProgram.Start();
            var manager = Ioc.Resolve<WebformManager>();
            var form = manager.LoadWebform("webforms/" + Guid.NewGuid().ToString("N") + ".xml");
            Assert.Empty(form.Rows);
            // An unsaved file loads as an empty form: no rows, an empty list title and IsChecked
            // true. LoadFields gives "[]" for it.
            Assert.Equal("", form.list.Title);
            Assert.True(form.list.IsChecked);
            Assert.Equal("[]", manager.LoadFields("webforms/" + Guid.NewGuid().ToString("N") + ".xml"));
        }

        [Fact]
        public void SavingAgainRenamesTheColumnsOfKnownFieldsAndAddsColumnsForNewOnes()
        {
            TestProgram.Start();
            SharePointStandIn.Reload();
            var file = "webforms/" + Guid.NewGuid().ToString("N") + ".xml";
            Save(Form(file, new FieldJson { type = "text", label = "Full name" }, new FieldJson { type = "checkboxlist", label = "Interests" }));

            var form = Ioc.Resolve<WebformManager>().LoadWebform(file);
            var fields = form.Rows[0].Columns.SelectMany(c => c.Fields).ToList();
            var ids = fields.Select(f => f.id).ToList();
            fields[0].label = "Your name";
            fields[1].options = new[] { new FieldOptionJson { name = "News" } };
            // The added email field carries no id, unlike the two fields loaded back with theirs.
            form.Rows[0].Columns.Add(new WebFormColumn { Fields = new List<FieldJson> { new FieldJson { type = "email", label = "E-mail" } } });
            Save(form);

            using (var ctx = new ClientContext(Hr))
            {
                var list = ctx.Web.Lists.GetByTitle("Contact form");
                // The text column keeps internal name Text under its new title, and the choices
                // are replaced. The email field gets Text0, as Text is already taken. The same
                // list is reused, with no second one created.
                Assert.Equal(new[] { "Text|Your name|Text", "MultiChoice|Interests|MultiChoice", "Text0|E-mail|Text" }, Columns(list));
                Assert.Equal(ids[0], list.Fields.GetByInternalNameOrTitle("Your name").Id.ToString());
                Assert.Equal(new[] { "News" }, ((FieldMultiChoice)list.Fields.GetByInternalNameOrTitle("Interests")).Choices);
                Assert.Equal(1, ctx.Web.Lists.Count(l => l.Title == "Contact form"));
            }

            var saved = Ioc.Resolve<WebformManager>().LoadWebform(file).Rows[0].Columns.SelectMany(c => c.Fields).ToList();
            // The first two fields keep their ids across the second save, and the new field now
            // has one.
            Assert.Equal(ids, saved.Take(2).Select(f => f.id));
            Assert.NotNull(saved[2].id);
            SharePointStandIn.Reload();
        }
    }
}
