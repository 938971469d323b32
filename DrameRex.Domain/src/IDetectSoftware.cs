namespace DrameRex.Domain
{
    /// <summary>
    /// Which agent detectors run.
    /// </summary>
    public interface IDetectSoftware
    {
        /// <summary>Look for the agent folder over the admin share.</summary>
        bool DirectoryDetect { get; set; }

        /// <summary>Look for the agent on a Mac over SSH.</summary>
        bool MacDetect { get; set; }

        /// <summary>Look in the remote registry.</summary>
        bool RemoteRegistryDetect { get; set; }

        /// <summary>Ask the service control manager.</summary>
        bool SCMDetect { get; set; }

        /// <summary>Ask WMI.</summary>
        bool WMIDetect { get; set; }

        /// <summary>Run agent detection at all.</summary>
        bool DoDetectEndPointSoftware { get; set; }
    }
}
