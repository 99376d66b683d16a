using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BusinessApp.Model
{
    // A principal that may create sites in an instance (BA_Instance.SiteCreators).
    public class BA_InstanceBA_Principal
    {
        [Key, Column("BA_Instance_Id", Order = 0)]
        public int BA_InstanceId { get; set; }

        [Key, Column("SiteCreators_PrincipalId", Order = 1)]
        public int PrincipalId { get; set; }
    }
}
