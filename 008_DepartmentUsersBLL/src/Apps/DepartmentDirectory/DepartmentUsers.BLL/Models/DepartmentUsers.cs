/*
 * Defines the payload the people endpoints return. DepartmentUser adds ExtendedProperties, a JSON
 * string of caller-requested search properties, to MeldeviaUser. ResponseModel wraps the resulting
 * list.
 */
using Briretro.BLL.Objects.Converters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web;

namespace DepartmentUsers.BLL.Models
{
    [Serializable]
    public class DepartmentUser : Briretro.BLL.Objects.MeldeviaUser
    {
        public DepartmentUser()
        {
        }

        /// <summary>
        /// Copies the base profile fields, including Location, and leaves ExtendedProperties null.
        /// </summary>
        public DepartmentUser(Briretro.BLL.Objects.MeldeviaUser meldeviaUser)
        {
            AccountName = meldeviaUser.AccountName;
            Department = meldeviaUser.Department;
            Email = meldeviaUser.Email;
            Location = meldeviaUser.Location;
            Name = meldeviaUser.Name;
            Phone = meldeviaUser.Phone;
            PictureURL = meldeviaUser.PictureURL;
            PublicUrl = meldeviaUser.PublicUrl;

        }


        /// <summary>
        /// Holds JSON text built from a dictionary and is serialized through StringToJsonConverter.
        /// </summary>
        [JsonConverter(typeof(StringToJsonConverter))]
        public string ExtendedProperties { get; set; }
        
    }

    

    [Serializable]
    public class ResponseModel{
        public List<DepartmentUser> Users { get; set; }
    }
}
