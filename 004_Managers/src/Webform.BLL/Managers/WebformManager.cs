/*
 * Stores webform definitions as XML files through an injected file storage manager, and sets up a
 * SharePoint list whose columns match the form's fields. SaveForm first calls createUpdateList,
 * which finds or creates the list by title and then walks every row, column and field, sending
 * each field that is neither "attachment" nor "html" to addUpdateFieldToList. That step writes new
 * SharePoint field ids back onto the DTO, so the XML saved afterwards carries them. LoadWebform
 * reads that XML back and returns an empty form when no file is found, and LoadFields flattens its
 * fields to JSON. The Secure flag on the storage manager is set to true before each storage call.
 */
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using Webform.BLL.Models;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.BLL.Objects;
using Briretro.BLL.Managers;

namespace Webform.BLL.Managers
{
    public class WebformManager
    {
        /// <summary>
        /// Shared by all three public paths; SaveForm writes serialized forms through it and
        /// LoadWebform reads them back.
        /// </summary>
        private readonly IFileStorageManager _fileStorageManager;
        public WebformManager(IFileStorageManager fileStorageManager)
        {
            _fileStorageManager = fileStorageManager;
            // Set on the injected instance at construction, and set again in SaveForm and
            // LoadWebform before they touch storage.
            fileStorageManager.Secure = true;
        }

        /// <summary>
        /// The list must be updated before serializing, because createUpdateList stores generated
        /// field ids in the DTO. A form serialized without those ids would get a fresh column for
        /// each field on the next save, since fields are matched only by id.
        /// </summary>
        public void SaveForm(WebformDto webform, ClientContext clientContext)
        {
            XmlSerializer _serializer = new XmlSerializer(typeof(WebformDto));
            createUpdateList(webform, clientContext);

            using (MemoryStream byteArray = new MemoryStream())
            {
                _serializer.Serialize(byteArray, webform);

                _fileStorageManager.Secure = true;
                // The storage key is the DTO's FileName, so saving again under the same name
                // targets the same file.
                _fileStorageManager.SaveFile(webform.FileName, byteArray.ToArray(), null);
            }
        }
        /// <summary>
        /// Flattens fields in row, then column, then field order. When no file exists, the empty
        /// default form yields the JSON "[]".
        /// </summary>
        public string LoadFields(string webformname)
        {
            WebformDto webform = LoadWebform(webformname);
            List<FieldJson> fields = new List<FieldJson>();
            webform.Rows.ForEach((row) =>
            {
                row.Columns.ForEach(column =>
                {
                    fields.AddRange(column.Fields);
                });
            });
            return JsonConvert.SerializeObject(fields);
        }
        public WebformDto LoadWebform(string webformname)
        {
            StorageFile file = null;
            _fileStorageManager.Secure = true;
            file = _fileStorageManager.GetFile(webformname);
            if (file != null)
            {
                XmlSerializer _serializer = new XmlSerializer(typeof(WebformDto));
                using (MemoryStream byteArray = new MemoryStream(file.Content))
                {
                    // Returning inside the using block still disposes the stream once
                    // deserialization finishes.
                    return (WebformDto)_serializer.Deserialize(byteArray);
                }
            } 
            else 
            {
                // Fallback for a missing file: no rows, and list settings of an empty title,
                // IsChecked true and Hidden false.
                return new WebformDto()
                {
                    Rows = new List<WebFormRow>(),
                    list = new ListJson()
                    {
                        Title = "",
                        IsChecked = true,
                        Hidden = false
                    }
                };
            }

        }

        /// <summary>
        /// Finds or creates the target list, then makes sure each data field has a matching column.
        /// Any failure is logged and rethrown to SaveForm, so nothing is saved to storage.
        /// </summary>
        public void createUpdateList(WebformDto webform, ClientContext clientContext)
        {
            try
            {
                Web web;

                // When WebServerRelativeUrl does not appear anywhere in SpHostUrl, the form
                // belongs to another web, which is opened by its relative url from the site
                // collection. Otherwise the context's own web is used.
                if (webform.SpHostUrl.IndexOf(webform.WebServerRelativeUrl) == -1)
                {
                    //this is an app web
                    web = clientContext.Site.OpenWeb(webform.WebServerRelativeUrl);
                }
                else
                {
                    web = clientContext.Web;
                }

                clientContext.Load(web, w => w.Lists, w => w.Title);
                // Every round trip in this class passes the same arguments, 7 and 5000, to this
                // retry extension.
                clientContext.ExecuteQueryRetry(7, 5000);

                List webformList = null;
                // Lists are matched by exact, case-sensitive title, and the first match wins.
                foreach (List list in web.Lists)
                {
                    if (list.Title == webform.list.Title)
                    {
                        webformList = list;
                        clientContext.Load(webformList);
                        clientContext.Load(webformList.DefaultView);
                        clientContext.ExecuteQueryRetry(7, 5000);
                        break;
                    }
                }
                //create list if it does not exist
                if (webformList == null)
                {
                    // A missing list is created as a generic list with a fixed description, and
                    // its Hidden flag comes from the DTO.
                    ListCreationInformation listCreationInfo = new ListCreationInformation();
                    listCreationInfo.Title = webform.list.Title;
                    listCreationInfo.Description = "webform list";
                    listCreationInfo.TemplateType = (int)ListTemplateType.GenericList;
                    webformList = web.Lists.Add(listCreationInfo);
                    webformList.Hidden = webform.list.Hidden;
                    webformList.Update();
                    clientContext.Load(webformList);
                    clientContext.ExecuteQueryRetry(7, 5000);

                    //Update Title column to make it not required and hidden
                    Field fld = webformList.Fields.GetByInternalNameOrTitle("Title");
                    // The built-in Title column is made optional and hidden so items can be saved
                    // without a title value.
                    clientContext.Load(fld);
                    fld.Required = false;
                    fld.Hidden = true;
                    fld.Update();
                    clientContext.ExecuteQueryRetry(7, 5000);

                    //Remove title from default view and add Edit
                    webformList.DefaultView.ViewFields.Remove("LinkTitle");
                    // LinkTitle is removed from the default view and the Edit column is added in
                    // its place, so rows stay openable.
                    webformList.DefaultView.ViewFields.Add("Edit");
                    webformList.DefaultView.Update();
                    webformList.Update();
                    clientContext.ExecuteQueryRetry(7, 5000);
                }
                //Add new filed if it does not exist
                webform.Rows.ForEach((row) =>
                {
                    row.Columns.ForEach(column =>
                    {
                        column.Fields.ForEach((field) => {
                            // Attachment fields only get a generated id and never a list column.
                            // Html fields get neither an id nor a column here.
                            if (field.type == "attachment")
                            {
                                if (field.id == null)
                                    field.id = Guid.NewGuid().ToString();
                            } else if (field.type != "html")
                            {
                                addUpdateFieldToList(clientContext, webformList, field);
                            }
                        });
                    });
                });



            } catch (Exception) {
                // A bare throw rethrows the original exception and keeps its stack trace.
                System.Diagnostics.Debug.WriteLine("no context");
                throw;
            }
         
        }

        /// <summary>
        /// Reloads the list's fields on every call, which costs one round trip per form field. It
        /// then finds the column by id or creates it, and applies settings for its type.
        /// </summary>
        private void addUpdateFieldToList(ClientContext clientContext, List list, FieldJson fieldJson)
        {
            clientContext.Load(list.Fields);
            clientContext.ExecuteQueryRetry(7, 5000);
            //Look for a field by ID if ID exists
            Field field = null;
            string type = "";
            // Maps the form type to a SharePoint field type name. Email, password, text and any
            // unknown type all become "Text", and select and radio both become "Choice".
            switch (fieldJson.type)
            {
                case "checkbox":
                    type = "Boolean";
                    break;
                case "checkboxlist":
                    type = "MultiChoice";
                    break;
                case "email":
                    type = "Text";
                    break;
                case "number":
                    type = "Number";
                    break;
                case "password":
                    type = "Text";
                    break;
                case "select":
                    type = "Choice";
                    break;
                case "text":
                    type = "Text";
                    break;
                case "radio":
                    type = "Choice";
                    break;
                case "textarea":
                    type = "Note";
                    break;
                case "html":
                    type = "Note";
                    break;
                case "user":
                    type = "User";
                    break;
                case "datetime":
                    type = "DateTime";
                    break;
                case "taxonomy":
                    type = "TaxonomyFieldTypeMulti";
                    break;
                case "imagepicker":
                    type = "URL";
                    break;
                default:
                    type = "Text";
                    break;
            }
            // Ids are compared case-insensitively by uppercasing both sides. A field whose id is
            // null never matches, so it always gets a new column.
            foreach (Field fld in list.Fields)
            {
                if (fieldJson.id != null)
                {
                    if (fld.Id.ToString().ToUpper() == fieldJson.id.ToUpper())
                    {
                        field = fld;
                        clientContext.Load(field);
                        clientContext.ExecuteQueryRetry(7, 5000);
                        break;
                    }
                }

            }
            //create new field if it does not exist
            if (field == null)
            {
                // Records whether a label exists before creation, because the column's display
                // name starts out as the type name.
                bool newFiled = !string.IsNullOrEmpty(fieldJson.label);

                // Name, StaticName and DisplayName are all set to the type. For a textarea this
                // yields Name="Note", DisplayName="Note" until the label is applied below.
                string newFieldCAMLString = GetFieldAsXml(type, type);
                // The true argument adds the new column to the list's default view.
                field = list.Fields.AddFieldAsXml(newFieldCAMLString, true, AddFieldOptions.DefaultValue);
                clientContext.Load(field);
                clientContext.ExecuteQueryRetry(7, 5000);
                // Writing the id back onto the DTO is how later saves find this column again
                // instead of adding another one.
                fieldJson.id = field.Id.ToString();
                if (newFiled)
                {
                    field.Title = fieldJson.label;
                    field.Update();
                    clientContext.Load(field);
                    clientContext.ExecuteQueryRetry(7, 5000);
                }
            }
            else
            {
                //see if it needs updating
                bool update = false;
                // Only the title is synced for an existing column. Its type is changed only by the
                // Text-to-Number step below.
                if (field.Title != fieldJson.label)
                {
                    field.Title = fieldJson.label;
                    update = true;
                }
                if (update)
                {
                    field.Update();
                    clientContext.Load(field);
                    clientContext.ExecuteQueryRetry(7, 5000);

                }

            }
            // Type-specific settings are applied to new and existing columns alike.
            switch (type)
            {
                case "MultiChoice":
                    FieldMultiChoice checkboxField = clientContext.CastTo<FieldMultiChoice>(field);
                    // When options are given, the choice set is replaced by the option names in
                    // order. With null options, the current choices stay as they are.
                    if(fieldJson.options != null) { 
                    List<string> choices = new List<string>();
                    for (int i = 0; i < fieldJson.options.Length; i++)
                    {
                        choices.Add(fieldJson.options[i].name);
                    }
                    checkboxField.Choices = choices.ToArray();
                    }
                    checkboxField.Update();
                    clientContext.ExecuteQueryRetry(7, 5000);
                    break;
                case "Choice":
                    FieldChoice choiceField = clientContext.CastTo<FieldChoice>(field);
                    if (fieldJson.options != null)
                    {
                        List<string> choices = new List<string>();
                        for (int i = 0; i < fieldJson.options.Length; i++)
                        {
                            choices.Add(fieldJson.options[i].name);
                        }
                        choiceField.Choices = choices.ToArray();
                    }
                    choiceField.Update();
                    clientContext.ExecuteQueryRetry(7, 5000);
                    break;
                case "User":
                    FieldUser userField = clientContext.CastTo<FieldUser>(field);
                    // Properties is read as raw JSON text and matched by substring, so spacing
                    // matters. "allowmultiple":true matches, but "allowmultiple": true with a
                    // space does not.
                    userField.AllowMultipleValues = (fieldJson.properties ?? "").Contains("\"allowmultiple\":true");
                    // Each mode check runs in turn, and a later match overrides an earlier one.
                    // "users" gives PeopleOnly, "groups" or "all" gives PeopleAndGroups, and no
                    // match leaves the mode unchanged.
                    if ((fieldJson.properties ?? "").Contains("\"mode\":\"users\""))
                    {
                        userField.SelectionMode = FieldUserSelectionMode.PeopleOnly;
                    }
                    if ((fieldJson.properties ?? "").Contains("\"mode\":\"groups\""))
                    {
                        userField.SelectionMode = FieldUserSelectionMode.PeopleAndGroups;
                    }
                    if ((fieldJson.properties ?? "").Contains("\"mode\":\"all\""))
                    {
                        userField.SelectionMode = FieldUserSelectionMode.PeopleAndGroups;
                    }
                    // Presence is turned on for every user column whatever the properties say.
                    userField.Presence = true;

                    userField.Update();
                    clientContext.ExecuteQueryRetry(7, 5000);
                    break;
                case "DateTime":
                    FieldDateTime dateField = clientContext.CastTo<FieldDateTime>(field);
                    if (fieldJson.properties != null)
                    {
                        // The "dateonly":true substring selects DateOnly. Any other properties, or
                        // none, select DateTime.
                        if ((fieldJson.properties ?? "").Contains("\"dateonly\":true"))
                        {
                            dateField.DisplayFormat = DateTimeFieldFormatType.DateOnly;
                        }
                        else
                        {
                            dateField.DisplayFormat = DateTimeFieldFormatType.DateTime;
                        }
                    } else
                    {
                        dateField.DisplayFormat = DateTimeFieldFormatType.DateTime;
                    }
                    dateField.Update();
                    clientContext.ExecuteQueryRetry(7, 5000);
                    break;
                case "Number":
                    // An existing Text column is switched to Number, and then the method calls
                    // itself. On that second pass the column is loaded again, takes the Number
                    // branch and gets min and max applied. The return keeps the rich text, URL and
                    // taxonomy steps from running a second time.
                    if (field.TypeAsString.Equals("Text"))
                    {
                        field.TypeAsString = "Number";
                        field.Update();
                        clientContext.ExecuteQueryRetry(7, 5000);
                        addUpdateFieldToList(clientContext, list, fieldJson);
                        return;
                    }
                    else
                    {
                        // Min and max are nullable, and each bound is set only when present. For
                        // example, a min of 0 with a null max sets MinimumValue to 0 and leaves
                        // MaximumValue alone.
                        if (fieldJson.min != null || fieldJson.max != null)
                        {
                            FieldNumber numberFiled = clientContext.CastTo<FieldNumber>(field);
                            if (fieldJson.min != null)
                                numberFiled.MinimumValue = (double)fieldJson.min;
                            if (fieldJson.max != null)
                                numberFiled.MaximumValue = (double)fieldJson.max;
                            numberFiled.Update();
                            clientContext.ExecuteQueryRetry(7, 5000);
                        }
                    }
                    break;
                default:
                  
                    break;

            }
            // Because && binds tighter than ||, an html field always becomes rich text. A textarea
            // becomes rich text only when its properties contain "html":true.
            if (fieldJson.type == "html" || fieldJson.type == "textarea" && (fieldJson.properties ?? "").Contains("\"html\":true")) {
                FieldMultiLineText textField = clientContext.CastTo<FieldMultiLineText>(field);
                textField.RichText = true;
                textField.Update();
                clientContext.ExecuteQueryRetry(7, 5000);
            }
            // Image-picker URL columns display as images, and their description is cleared.
            if (fieldJson.type == "imagepicker") { 
                FieldUrl urlField = clientContext.CastTo<FieldUrl>(field);
                urlField.DisplayFormat = UrlFieldFormatType.Image;
                urlField.Description = "";
                urlField.Update();
                clientContext.ExecuteQueryRetry(7, 5000);
            }
            if (fieldJson.type == "taxonomy")
            {
                Microsoft.SharePoint.Client.Taxonomy.TaxonomyField taxonomyField = clientContext.CastTo<Microsoft.SharePoint.Client.Taxonomy.TaxonomyField>(field);
                // Taxonomy columns always allow multiple values, which matches the
                // TaxonomyFieldTypeMulti type chosen above.
                taxonomyField.AllowMultipleValues = true;
                if (fieldJson.properties != null)
                {
                    dynamic prop = JsonConvert.DeserializeObject(fieldJson.properties);
                    // The term store and term set ids may sit under a termSet object or at the top
                    // level of properties. Either layout is accepted, and a value that is not a
                    // valid GUID throws when parsed.
                    prop = prop.termSet ?? prop;
                    if (prop.termStoreId != null)
                    {
                        taxonomyField.SspId = new Guid(prop.termStoreId.ToString());
                    }
                    if (prop.termSetId != null)
                    {
                        taxonomyField.TermSetId = new Guid(prop.termSetId.ToString());
                    }
                }
                taxonomyField.Update();
                clientContext.ExecuteQueryRetry(7, 5000);
            }
        }
        /// <summary>
        /// Builds a single Field element and returns its markup without attaching it to the
        /// document. For ("Choice", "Choice") the result is &lt;Field Name="Choice"
        /// StaticName="Choice" DisplayName="Choice" Type="Choice" /&gt;.
        /// </summary>
        private string GetFieldAsXml(string fieldName, string fieldType)
        {
            XmlDocument doc = new XmlDocument();

            // Create the outer Field element
            XmlElement outerField = doc.CreateElement("Field");

            // Create Name attribute
            XmlAttribute attrName = doc.CreateAttribute("Name");
            attrName.Value = fieldName;
            outerField.Attributes.Append(attrName);

            // Create StaticName attribute
            attrName = doc.CreateAttribute("StaticName");
            attrName.Value = fieldName;
            outerField.Attributes.Append(attrName);

            attrName = doc.CreateAttribute("DisplayName");
            attrName.Value = fieldName;
            outerField.Attributes.Append(attrName);

            // Create Type attribute
            attrName = doc.CreateAttribute("Type");
            attrName.Value = fieldType;
            outerField.Attributes.Append(attrName);

            // OuterXml escapes the attribute values, so a type string holding quotes or angle
            // brackets still produces well-formed markup.
            return outerField.OuterXml;
        }
    }
}
