namespace Noticeboard.BLL.Objects.V1
{
    // The V1 answer: the result, or Success false with the reason (a refused or impossible request).
    public class ResultsDtoV1
    {
        public bool Success { get; set; } = true;
        public string Message { get; set; }
        public object Results { get; set; }
        public int? TotalCount { get; set; }
    }
}
