/*
 * An Azure AD group by object id and name, with its member users.
 */
using System;
using System.Collections.Generic;

namespace Briretro.BLL.Objects
{
    public class AzureGroup
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public List<AzureUser> Users { get; set; }
    }
}
