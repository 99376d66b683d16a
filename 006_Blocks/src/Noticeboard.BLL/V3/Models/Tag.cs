/*
 * A term of a term set, with its labels per language.
 */
using System;
using System.Collections.Generic;

namespace Noticeboard.BLL.V3.Models
{
    public class Tag
    {
        public Guid Id { get; set; }
        public Guid TermSetId { get; set; }
        public List<TagLabel> Labels { get; set; }
    }
}
