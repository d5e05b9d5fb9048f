// Stand-in for the Vantage service SDK's message-queue request (a toast message queued for an app).
namespace Evritra.VantageService.Utilities.Contract.Messaging
{
    public class MessageQueueRequest
    {
        public string Id { get; set; }
        public string FileLocation { get; set; }
        public string AssociatedApp { get; set; }
        public string RequestingComponent { get; set; }
        public Substitution[] Resources { get; set; }
    }

    public class Substitution
    {
    }
}
