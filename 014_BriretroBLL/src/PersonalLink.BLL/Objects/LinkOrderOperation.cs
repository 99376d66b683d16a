/*
 * UpdateLinkOrderString handles any value other than Add as Delete.
 */
namespace PersonalLink.BLL.Objects
{
    public enum LinkOrderOperation
    {
        Add,
        Delete
    }
}
