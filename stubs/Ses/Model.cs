// Stand-in for the request and response types of Amazon SES (AWSSDK.SimpleEmail, which NuGet does
// not serve here): only the members MailService uses. AmazonSimpleEmailServiceClient checks and
// delivers them.
using System.Collections.Generic;
using Amazon.Runtime;

namespace Amazon.SimpleEmail.Model
{
    public class Content
    {
        public Content()
        {
        }

        public Content(string data)
        {
            Data = data;
        }

        public string Charset { get; set; }
        public string Data { get; set; }
    }

    public class Body
    {
        public Content Html { get; set; }
        public Content Text { get; set; }
    }

    public class Message
    {
        public Content Subject { get; set; }
        public Body Body { get; set; }
    }

    public class Destination
    {
        public List<string> ToAddresses { get; set; } = new List<string>();
        public List<string> BccAddresses { get; set; } = new List<string>();
    }

    public class SendEmailRequest
    {
        public string Source { get; set; }
        public Destination Destination { get; set; }
        public Message Message { get; set; }
    }

    public class SendEmailResponse : AmazonWebServiceResponse
    {
        public string MessageId { get; set; }
    }
}
