namespace Noticeboard.BLL.V3.Models.Integrations
{
    // A group of the Reach service.
    public class ReachGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
