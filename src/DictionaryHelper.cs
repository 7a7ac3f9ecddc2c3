/*
 * Maps each header to its zero-based position, so ["Name","Code"] gives Name→0 and Code→1. A
 * repeated header throws from Add, and so does a null list.
 */
using System.Collections.Generic;

namespace DynamoBIMCookbook
{
    /// <summary>
    /// Dictionary helper method
    /// </summary>
    public static class DictionaryHelper
    {
        public static Dictionary<string, int> DictionaryFromHeaders(List<string> Headers)
        {
            var output = new Dictionary<string, int>();
            int i = 0;
            foreach (var header in Headers)
            {
                output.Add(header, i);
                i++;
            }
            return output;
        }
    }
}
