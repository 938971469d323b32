/*
 * Flag values are powers of two so states combine, e.g. Sent | Received = 6.
 */
using System;

namespace NebulaCommunication.Contract
{
    [Flags]
    public enum JobStatus
    {
        Unknown = 0,
        Created = 1,
        Sent = 2,
        Received = 4,
        Started = 8,
        TimedOut = 16,
        Completed = 32,
        Expired = 64,
        Failed = 128
    }
}
