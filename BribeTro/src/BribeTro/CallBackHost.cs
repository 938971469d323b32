/*
 * Defines the message types that cross domain boundaries between the engine and its plugins.
 * CommandContext carries a command and its schedule identifiers with a creation stamp.
 * CommandCompletion reports a command's outcome through factory methods. The status classes carry
 * a timestamped, optionally failed, status for NebulaEvent. CommandContext and CommandCompletion
 * return null from InitializeLifetimeService, so their remote proxies never expire by lease.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeTro
{
    public class CommandContext : MarshalByRefObject
    {
        public CommandContext()
        {
            // The "o" round-trip format on a UTC time gives ISO 8601 text ending in Z; it is set
            // at construction and can be overwritten through the setter.
            this.timestamp = DateTime.UtcNow.ToString("o");
        }

        public string uuid
        {
            get;
            set;
        }

        public string schedule_id
        {
            get;
            set;
        }

        public string schedule_etag
        {
            get;
            set;
        }

        public string timestamp
        {
            get;
            set;
        }

        public string command
        {
            get;
            set;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    public class CommandCompletion : MarshalByRefObject
    {
        public int error_code
        {
            get;
            set;
        }

        public string message
        {
            get;
            set;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Leaves error_code at 0 and message null, so 0 marks success.
        /// </summary>
        public static CommandCompletion Success()
        {
            return new CommandCompletion();
        }

        public static CommandCompletion Busy()
        {
            // Busy is the only factory using -2; UnKnown and Errors share -1, so only the message
            // tells those two apart.
            return new CommandCompletion() { error_code = -2, message = "Plugin busy.Please try again later." };
        }

        public static CommandCompletion UnKnown()
        {
            return new CommandCompletion() { error_code = -1, message = "unknown command" };
        }

        public static CommandCompletion Errors(IEnumerable<string> errors)
        {
            // Joins the errors with CRLF; an empty sequence still yields error_code -1 with an
            // empty message.
            return new CommandCompletion() { error_code = -1, message = string.Join("\r\n", errors) };
        }
    }

    public class NebulaEventStatus : MarshalByRefObject
    {
        /// <summary>
        /// Set to the UTC round-trip time at construction and inherited by NebulaEventFailedStatus.
        /// </summary>
        public string timestamp;

        public NebulaEventStatus()
        {
            timestamp = DateTime.UtcNow.ToString("o");
        }
    }

    public class NebulaEventFailedStatus : NebulaEventStatus
    {
        public int error_code = -1;
        public string message = string.Empty;

        /// <summary>
        /// Being private, this leaves the two-argument constructor as the only way to build a
        /// failed status from outside.
        /// </summary>
        private NebulaEventFailedStatus()
        {}

        public NebulaEventFailedStatus(int errorCode, string msg)
        {
            error_code = errorCode;
            message = msg;
        }
    }
}
