/*
 * A name paired with an integer Amount.
 */
namespace Noticeboard.BLL.Objects
{
    public class UserInsights
    {
        public string Name { get; set; }
        public int Amount { get; set; }
    }
}
