using System;

namespace DrameRex.Migration.Dto
{
    /// <summary>
    /// Policy row read from the old console; Content holds the policy body as text.
    /// </summary>
    public class TBL_Policy
    {
        public Guid ID { get; set; }
        public string Content { get; set; }
    }
}
