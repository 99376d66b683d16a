using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BusinessApp.Model
{
    // The BusinessApp side of a Meldevia principal: same id as Principal.PrincipalID.
    public class BA_Principal
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int PrincipalId { get; set; }
    }
}
