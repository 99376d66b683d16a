namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects
{
    // The body of a Graph error answer: {"error":{"code":..,"message":..}}.
    public class GraphEndpointError
    {
        public ErrorDetail error { get; set; }

        public class ErrorDetail
        {
            public string code { get; set; }
            public string message { get; set; }
        }
    }
}
