/*
 * Reads a term set from the default site collection term store through a SharePoint client context
 * and turns each of its terms into a Tag carrying its labels. The caller supplies the context and
 * the term set id as a GUID string.
 */
using System.Data.Common;
using Noticeboard.BLL.Extensions;
using Briretro.DAL.EF.DAL;
using Noticeboard.BLL.Queries;
using Noticeboard.BLL.V3.Models;
using Newtonsoft.Json;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Briretro.BLL.Factories;
using System.Xml.Serialization;
using Noticeboard.BLL.Managers;

namespace Noticeboard.BLL.V3.Features
{
	public class GetAllTags
	{
		public GetAllTags()
		{
		}

		// The terms of a term set of the term store, each with its labels.
		public static System.Collections.Generic.List<Tag> GetByTermSetId(ClientContext ctx, string termSetId)
		{
			var termSet = TaxonomySession.GetTaxonomySession(ctx).GetDefaultSiteCollectionTermStore().GetTermSet(new System.Guid(termSetId));
			ctx.Load(termSet);
			ctx.ExecuteQuery();
			var tags = new System.Collections.Generic.List<Tag>();
			// If the id is not in the store, the result is an empty list rather than an error.
			if (termSet.ServerObjectIsNull == true)
			{
				return tags;
			}
			var terms = termSet.GetAllTerms();
			ctx.Load(terms);
			ctx.ExecuteQuery();
			foreach (var term in terms)
			{
				// Labels are fetched with a separate server round trip for each term.
				ctx.Load(term.Labels);
				ctx.ExecuteQuery();
				var labels = new System.Collections.Generic.List<TagLabel>();
				foreach (var label in term.Labels)
				{
					labels.Add(new TagLabel { Language = label.Language, Value = label.Value, IsDefaultForLanguage = label.IsDefaultForLanguage });
				}
				tags.Add(new Tag { Id = term.Id, TermSetId = termSet.Id, Labels = labels });
			}
			return tags;
		}
	}
}
