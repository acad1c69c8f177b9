using System.Collections.Generic;

namespace MeltetixDmgr.Common
{
    /// <summary>
    /// A message over the manager's pipe: one line of JSON.
    /// </summary>
    public class MessageDmgr
    {
        public string Id { get; set; }
        public ActionType Action { get; set; }
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Files { get; set; } = new Dictionary<string, string>();
        public string Body { get; set; }
    }
}
