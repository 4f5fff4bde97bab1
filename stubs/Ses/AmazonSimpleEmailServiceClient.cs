// Stand-in for AmazonSimpleEmailServiceClient of Amazon SES (AWSSDK.SimpleEmail, which NuGet does
// not serve here). SendEmailAsync checks the request as SES does (credentials present, a valid
// sender, 1 to 50 valid recipients, a subject and a text or HTML body) and refuses it with an
// AmazonServiceException otherwise. An accepted message is delivered as a file <MessageId>.eml
// (From, To, Bcc, Subject headers and the body) into the outbox folder named by the
// environment variable SES_OUTBOX_DIR (default: <temp folder>/ses-outbox).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.SimpleEmail.Model;

namespace Amazon.SimpleEmail
{
    public class AmazonSimpleEmailServiceClient : IDisposable
    {
        public const string OutboxVariable = "SES_OUTBOX_DIR";

        private readonly AWSCredentials _credentials;
        private readonly RegionEndpoint _region;

        public AmazonSimpleEmailServiceClient(AWSCredentials credentials, RegionEndpoint region)
        {
            _credentials = credentials;
            _region = region;
        }

        /// <summary>Nothing is held open: each send writes its file and closes it.</summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// The cancellation token is ignored, while the SDK client cancels the request with it.
        /// </summary>
        public Task<SendEmailResponse> SendEmailAsync(SendEmailRequest request, CancellationToken cancellationToken = default)
        {
            var credentials = _credentials?.GetCredentials();
            // Any non-empty key pair is accepted, where SES checks the request signature against
            // the account.
            if (credentials == null || string.IsNullOrEmpty(credentials.AccessKey) || string.IsNullOrEmpty(credentials.SecretKey) || _region == null)
                throw Refuse("MissingAuthenticationToken", "Request is missing credentials or region.");
            if (request == null)
                throw Refuse("InvalidParameterValue", "No request.");
            // Only the address form is checked, whereas SES also refuses a Source whose identity
            // is not verified.
            CheckAddress(request.Source, "Source");
            var destination = request.Destination ?? new Destination();
            var all = destination.ToAddresses.Concat(destination.BccAddresses).ToList();
            if (all.Count == 0)
                throw Refuse("InvalidParameterValue", "Missing required header 'To'.");
            if (all.Count > 50)
                throw Refuse("InvalidParameterValue", "Recipient count exceeds 50.");
            foreach (var address in all)
                CheckAddress(address, "Destination");
            var message = request.Message;
            if (message?.Subject?.Data == null)
                throw Refuse("ValidationError", "Message.Subject.Data must not be null.");
            var text = message.Body?.Text;
            var html = message.Body?.Html;
            if (text?.Data == null && html?.Data == null)
                throw Refuse("ValidationError", "Message.Body must have Text or Html data.");

            var messageId = Guid.NewGuid().ToString("N");
            var mail = new StringBuilder();
            mail.Append("Message-ID: <").Append(messageId).Append("@").Append(_region.SystemName).Append(">\r\n");
            mail.Append("Date: ").Append(DateTime.UtcNow.ToString("r")).Append("\r\n");
            mail.Append("From: ").Append(request.Source).Append("\r\n");
            Header(mail, "To", destination.ToAddresses);
            Header(mail, "Bcc", destination.BccAddresses);
            mail.Append("Subject: ").Append(message.Subject.Data).Append("\r\n");
            mail.Append("MIME-Version: 1.0\r\n");
            if (text?.Data != null && html?.Data != null)
            {
                var boundary = "=_" + messageId;
                mail.Append("Content-Type: multipart/alternative; boundary=\"").Append(boundary).Append("\"\r\n\r\n");
                Part(mail.Append("--").Append(boundary).Append("\r\n"), "text/plain", text);
                Part(mail.Append("\r\n--").Append(boundary).Append("\r\n"), "text/html", html);
                mail.Append("\r\n--").Append(boundary).Append("--\r\n");
            }
            else
                Part(mail, text?.Data != null ? "text/plain" : "text/html", text?.Data != null ? text : html);

            var outbox = Environment.GetEnvironmentVariable(OutboxVariable);
            if (string.IsNullOrEmpty(outbox))
                outbox = Path.Combine(Path.GetTempPath(), "ses-outbox");
            Directory.CreateDirectory(outbox);
            File.WriteAllText(Path.Combine(outbox, messageId + ".eml"), mail.ToString(), Encoding.UTF8);
            return Task.FromResult(new SendEmailResponse { MessageId = messageId, HttpStatusCode = HttpStatusCode.OK });
        }

        private static void Header(StringBuilder mail, string name, System.Collections.Generic.List<string> addresses)
        {
            if (addresses.Count > 0)
                mail.Append(name).Append(": ").Append(string.Join(", ", addresses)).Append("\r\n");
        }

        private static void Part(StringBuilder mail, string type, Content content)
        {
            mail.Append("Content-Type: ").Append(type).Append("; charset=").Append(content.Charset ?? "UTF-8").Append("\r\n\r\n");
            mail.Append(content.Data).Append("\r\n");
        }

        private static void CheckAddress(string address, string field)
        {
            if (string.IsNullOrWhiteSpace(address) || !MailAddress.TryCreate(address, out _))
                throw Refuse("InvalidParameterValue", "Illegal address in " + field + ": '" + address + "'.");
        }

        private static AmazonServiceException Refuse(string errorCode, string message)
        {
            return new AmazonServiceException(message) { ErrorCode = errorCode, StatusCode = HttpStatusCode.BadRequest };
        }
    }
}
