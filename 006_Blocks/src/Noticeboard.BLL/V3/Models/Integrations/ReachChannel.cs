namespace Noticeboard.BLL.V3.Models.Integrations
{
    // A channel of the Reach service.
    public class ReachChannel
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
