/*
 * Response body holding the birthday list returned by the endpoint, plus a NeedUpdate flag.
 */
using System;
using System.Collections.Generic;

namespace Birthday.BLL.Models
{
    [Serializable]
    public class PersonsWrapper
    {

        public IEnumerable<BirthdayPerson> persons { get; set; }
        public bool NeedUpdate { get; set; }
    }
}
