/*
 * One result of a Reach connection test, with its outcome and error text.
 */
namespace Noticeboard.BLL.V3.Models.Integrations
{
    public class ReachTestResult
    {
        public string Description { get; set; }
        public bool Succeded { get; set; }
        public string ErrorMessage { get; set; }
    }
}
