/*
 * Profile data of one user: account name, display name, mail, department, location, phone, picture
 * and public URLs.
 */
using System;

namespace Briretro.BLL.Objects
{
    /// <summary>
    /// Required for runtime serialization such as BinaryFormatter.
    /// </summary>
    [Serializable]
    public class MeldeviaUser
    {
        public string AccountName { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Department { get; set; }
        public string Location { get; set; }
        public string Phone { get; set; }
        public string PictureURL { get; set; }
        public string PublicUrl { get; set; }
    }
}
