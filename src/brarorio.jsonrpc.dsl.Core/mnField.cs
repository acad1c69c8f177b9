using System.Collections.Generic;

namespace Zingy.helpers
{
    /// <summary>
    /// A property of an activity: a value, or named child fields.
    /// </summary>
    public class mnField
    {
        public string Value { get; set; }
        public Dictionary<string, mnField> Values { get; set; } = new Dictionary<string, mnField>();
    }
}
