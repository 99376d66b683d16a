/*
 * A join row keyed by instance and principal together.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BusinessApp.Model
{
    // An administrator of an instance (BA_Instance.Administrators).
    public class BA_InstancePrincipal
    {
        /// <summary>
        /// Order makes this the first part of the composite key.
        /// </summary>
        [Key, Column("BA_Instance_Id", Order = 0)]
        public int BA_InstanceId { get; set; }

        [Key, Column("Administrators_PrincipalId", Order = 1)]
        public int PrincipalId { get; set; }
    }
}
