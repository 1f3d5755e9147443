/*
 * Settable pair of a message id and a positive-or-negative feedback flag.
 */
using System;

namespace LannoDor.Core.Models.Agent
{
    public class FeedbackParams
    {
        public Guid MessageId { get; set; }
        public bool IsPositive { get; set; }
    }
}
