namespace Briretro.BLL.Objects.Social
{
    // The oEmbed types.
    public enum LinkType
    {
        /// <summary>
        /// Link is first, so an unset LinkType means a plain link.
        /// </summary>
        Link,
        Photo,
        Video,
        Rich
    }
}
