using System;

namespace DrameRex.Domain
{
    /// <summary>
    /// A computer in the directory and the OU it sits in.
    /// </summary>
    public class ADComputer
    {
        /// <summary>Computer name.</summary>
        public string Name { get; set; }

        /// <summary>GUID of the computer object.</summary>
        public Guid ObjectGuid { get; set; }

        /// <summary>GUID of the OU (or container) holding it.</summary>
        public Guid ParentObjectGuid { get; set; }

        /// <summary>Domain name.</summary>
        public string Domain { get; set; }
    }
}
