/*
 * Pairs an instance's id, title and URL with its administrators as AdministratorDto items.
 */
using System.Collections.Generic;

namespace BusinessApp.BLL.Objects
{
    public class InstanceAdministrationDto
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public IEnumerable<AdministratorDto> Administrators { get; set; }
    }
}
