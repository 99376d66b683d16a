using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http.Filters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Briretro.BLL.WebApiFilters
{
    // Shapes the response by the query parameters select (the properties of ResponseType to keep, comma separated) and
    // expand (object or list properties to keep whole beside them): the response object, each element of a list or each of
    // a partial collection's Items keeps only those. Without select the response is whole; an unknown name is refused.
    public class EnableSelectExpandAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// Without a type every name passes the check below, since known is then null.
        /// </summary>
        public Type ResponseType { get; set; }

        public override void OnActionExecuted(HttpActionExecutedContext context)
        {
            var query = context.Request.GetQueryNameValuePairs().ToList();
            var select = Names(query, "select");
            var keep = select.Concat(Names(query, "expand")).ToList();
            var known = ResponseType?.GetProperties().Select(p => p.Name).ToList();
            // Only select and expand names are checked, case-insensitively; the first unknown one
            // gives 400 even if the action itself failed.
            var unknown = keep.FirstOrDefault(n => known != null && !known.Contains(n, StringComparer.OrdinalIgnoreCase));
            if (unknown != null)
            {
                context.Response = context.Request.CreateErrorResponse(HttpStatusCode.BadRequest, $"{ResponseType.Name} has no property {unknown}");
                return;
            }

            // Expand alone leaves the response whole. So does an error, empty or non-object
            // content.
            if (select.Count == 0 || context.Response?.IsSuccessStatusCode != true || !(context.Response.Content is ObjectContent content) || content.Value == null)
            {
                return;
            }

            var formatter = context.ActionContext.ControllerContext.Configuration.Formatters.JsonFormatter;
            // Uses the formatter's own settings so names are compared as the client would see
            // them.
            var response = JToken.FromObject(content.Value, JsonSerializer.Create(formatter.SerializerSettings));
            // A page such as {Items:[...], Total:3} with select=Name keeps Name on each item and
            // leaves Total. This holds unless ResponseType has an Items property of its own.
            var items = response is JObject page && page["Items"] is JArray pageItems && !(known?.Contains("Items") ?? false) ? pageItems : response;
            // Non-object list elements are left as they are; a scalar response yields null and is
            // skipped.
            foreach (var result in (items as JArray)?.OfType<JObject>() ?? new[] { items as JObject })
            {
                result?.Properties().Where(p => !keep.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList().ForEach(p => p.Remove());
            }

            context.Response.Content = new ObjectContent<JToken>(response, formatter);
        }

        private static List<string> Names(IEnumerable<KeyValuePair<string, string>> query, string name)
        {
            // Reads both "select" and "$select", case-sensitively; "Name, Id,," gives Name and Id.
            return query.Where(q => q.Key == name || q.Key == "$" + name)
                .SelectMany(q => q.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)).Select(n => n.Trim()).ToList();
        }
    }
}
