/*
 * Carries a request id; ShowRequestId is false when it is null or empty.
 */
using System;

namespace GoKart.Models
{
    public class ErrorViewModel
    {
        public string RequestId { get; set; }

        public bool ShowRequestId => !String.IsNullOrEmpty(RequestId);
    }
}
