namespace Briretro.BLL.Objects.V1
{
    // A principal as the V1 APIs take it: by its id, or else by its login name.
    public class PrincipalDtoV1
    {
        /// <summary>
        /// Zero means no id was given, so LoginName is used.
        /// </summary>
        public int Id { get; set; }
        public string LoginName { get; set; }
        public string DisplayName { get; set; }
    }
}
