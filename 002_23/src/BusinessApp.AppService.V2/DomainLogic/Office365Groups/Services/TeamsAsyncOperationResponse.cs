/*
 * JSON shape of a Teams asynchronous operation's status record: what was done, when, how many
 * attempts were made, which resource it targets, and failure details in a nested ErrorOperation
 * with a code and message.
 */
using System;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
    public class TeamsAsyncOperationResponse
    {
        public string Id { get; set; }
        public string OperationType { get; set; }
        public DateTimeOffset CreatedDateTime { get; set; }
        public string Status { get; set; }
        public DateTimeOffset LastActionDateTime { get; set; }
        public int AttemptsCount { get; set; }
        public string TargetResourceId { get; set; }
        public string TargetResourceLocation { get; set; }
        public ErrorOperation error { get; set; }
    }

    public class ErrorOperation
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }

}
