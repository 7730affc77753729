using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RoCaptain {
    /// <summary>
    /// One tool: name, description and input schema, plus flags that decide where it runs and
    /// whether it needs confirming first.
    /// </summary>
    class ToolSpec {
        public string Name, Description;
        public bool Writes;   // changes the place; confirmed before it happens
        public bool Local;    // runs in this app, never inside Studio
        public Dictionary<string, object> Schema;
    }
}
