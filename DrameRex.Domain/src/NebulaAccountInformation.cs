namespace DrameRex.Domain
{
    /// <summary>
    /// The signed-in console account.
    /// </summary>
    public class NebulaAccountInformation
    {
        /// <summary>Account id.</summary>
        public string Id { get; set; }

        /// <summary>Account name.</summary>
        public string Name { get; set; }

        /// <summary>Token agents register with.</summary>
        public string AccountToken { get; set; }
    }
}
