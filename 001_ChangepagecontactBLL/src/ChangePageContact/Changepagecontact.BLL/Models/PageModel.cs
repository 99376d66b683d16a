/*
 * Carries one page from GetPages to UpdateContact. It holds the IDs to find the item again, the
 * current contact, the caller's ChangeContact selection, and IsModern, which picks the contact
 * field.
 */
using System;

namespace ChangePageContact.BLL.Models
{
    public class PageModel
    {
        public string Path { get; set; }
        public bool IsCheckedOut { get; set; }
        public string ActualContact { get; set; }
        public string Title { get; set; }
        public bool ChangeContact { get; set; }
        public int ListItemId { get; set; }
        public Guid WebId { get; set; }
        public Guid ListId { get; set; }
        public bool IsModern { get; set; }
    }
}
