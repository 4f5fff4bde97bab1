using Amazon;
using Amazon.Runtime;
using Amazon.SimpleEmail;
using Amazon.SimpleEmail.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Common.utils
{
    /// <summary>
    /// Sends through Amazon SES in the us-east-1 region with the given key pair.
    /// </summary>
    public class MailService
    {
        /// <summary>
        /// Returns false on any failure, including bad credentials, an unverified sender or
        /// throttling, and the cause is dropped. A null bcc sends to no blind copies.
        /// </summary>
        public static async Task<bool> SendMail(string from,string to,string subject, string body,List<string> bcc, string accessKey, string secretKey, bool isBodyHtml = false)
        {
            var sendRequest = new SendEmailRequest();
            var destination = new Destination() { };
            var subjectContent = new Content { Data = subject };
            var bodyContent = new Content(body);
            bodyContent.Charset = "UTF-8";

            var sesBody = new Body();
            if (isBodyHtml)
                sesBody.Html = bodyContent;
            else
                sesBody.Text = bodyContent;

            var message = new Message { Subject = subjectContent, Body = sesBody };

            sendRequest.Source = from;
            try
            {
                destination.ToAddresses = new List<string>() { to };
                if (bcc != null)
                    destination.BccAddresses = bcc;
                // A new client is built per message and disposed after it, so no connection is
                // reused between sends.
                using var client = new AmazonSimpleEmailServiceClient(new BasicAWSCredentials(accessKey, secretKey), RegionEndpoint.USEast1);
                sendRequest.Message = message;
                sendRequest.Destination = destination;
                await client.SendEmailAsync(sendRequest);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
