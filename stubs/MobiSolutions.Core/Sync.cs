// Stand-in for the maker's core library (not served by any registry): runs async code to completion.
using System;
using System.Threading.Tasks;

namespace MobiSolutions.Core
{
    public static class Sync
    {
        public static void Run(Func<Task> action)
        {
            Task.Run(action).GetAwaiter().GetResult();
        }
    }

    public class ODataResult<T>
    {
        [Newtonsoft.Json.JsonProperty("value")]
        public System.Collections.Generic.List<T> Value { get; set; }
    }
}
