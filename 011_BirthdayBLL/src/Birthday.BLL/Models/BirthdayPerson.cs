/*
 * A search-result person that also carries a birthday, null when no date could be parsed.
 */
using System;
using Briretro.BLL.Objects;

namespace Birthday.BLL.Models
{
    [Serializable]
    public class BirthdayPerson : MeldeviaUser
    {

        public DateTime? Date { get; set; }
        
    }
}
