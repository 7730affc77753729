using System;
using System.Collections.Generic;

namespace RoCaptain
{
    /// <summary>The image tool's actions. Filled by the issue on ImageTools.</summary>
    static class ImageTools
    {
        public static string Run(Dictionary<string, object> args, List<string> pictures) { throw new NotImplementedException(); }
    }
}
