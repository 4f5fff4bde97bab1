/*
 * Wraps an Azure Storage queue client for three fixed queues. The constructor parses the
 * connection string, init creates the checkout, check-in and renewal queues when absent, and
 * AddQueueMessage posts text to one of them. CheckoutQueueCheck builds a queueMessage for a
 * subscription and picks its syncTime from the last checkout and notification times.
 */
using Common.Modals;
using log4net;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Queue;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Common.Service
{
    public class QueueService
    {
        /// <summary>
        /// Built once in the constructor and shared by every method; each call takes a fresh queue
        /// reference from it.
        /// </summary>
        public CloudQueueClient queueClient;


        public QueueService(string connectionString, log4net.ILog log)
        {
            queueClient = CloudStorageAccount.Parse(connectionString).CreateCloudQueueClient();
        }
        /// <summary>
        /// Needs to run before AddQueueMessage, which only adds messages and creates no queue;
        /// existing queues are left as they are.
        /// </summary>
        public void init()
        {
            try
            {
                queueClient.GetQueueReference(Constant.CheckOutQueue).CreateIfNotExists();
                queueClient.GetQueueReference(Constant.CheckInQueue).CreateIfNotExists();
                queueClient.GetQueueReference(Constant.RenewalQueue).CreateIfNotExists();

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void AddQueueMessage(string text, string queue)
        {
            CloudQueueMessage message = new CloudQueueMessage(text);
            CloudQueue cloudQueue;
            // Any name other than the checkout or check-in constant, unknown ones included, goes
            // to the renewal queue.
            if (queue.Equals(Constant.CheckOutQueue))
                cloudQueue = queueClient.GetQueueReference(Constant.CheckOutQueue);
            else if (queue.Equals(Constant.CheckInQueue))
                cloudQueue = queueClient.GetQueueReference(Constant.CheckInQueue);
            else
                cloudQueue = queueClient.GetQueueReference(Constant.RenewalQueue);
            cloudQueue.AddMessage(message);

        }


        public queueMessage CheckoutQueueCheck(SPSubscription subscription, string triggeredFrom)
        {
            var timenow = DateTime.UtcNow;
            var timenowMinus1month = timenow.AddMonths(-1);
            // A missing or empty time is taken as DateTime.MinValue, so it compares as very old.
            var lastCheckOutTime = string.IsNullOrEmpty(subscription.lastCheckOutTime) ? DateTime.MinValue : Convert.ToDateTime(subscription.lastCheckOutTime);
            var spNotifiedTime = string.IsNullOrEmpty(subscription.SpNotifiedTime) ? DateTime.MinValue : Convert.ToDateTime(subscription.SpNotifiedTime);

            queueMessage queueMessage = new queueMessage();
            queueMessage.listId = subscription.ListId;
            queueMessage.triggeredFrom = triggeredFrom;
            // A checkout within the last month sets syncTime to null only when a notification came
            // after it. A missing checkout, or one from 45 days ago, falls before the cutoff and
            // gets now minus two days.
            if (!string.IsNullOrEmpty(subscription.lastCheckOutTime) && lastCheckOutTime > timenowMinus1month)
            {
                if (lastCheckOutTime < spNotifiedTime) // if there buldup
                {
                    queueMessage.syncTime = null;

                }
            }
            else
            {
                queueMessage.syncTime = timenow.AddDays(-2).ToString();
            }

            return queueMessage;

        }



    }
}
