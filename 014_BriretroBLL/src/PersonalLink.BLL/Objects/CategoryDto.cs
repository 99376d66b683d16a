/*
 * A named group of links; Links starts as an empty list, so it is null only when something sets it
 * to null.
 */
using System.Collections.Generic;

namespace PersonalLink.BLL.Objects
{
    public class CategoryDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsSystemCategory { get; set; }
        public List<LinkDto> Links { get; set; } = new List<LinkDto>();
    }
}
