using System;
using System.Windows.Forms;

namespace RoCaptain
{
    /// <summary>The main window. Filled by the issue on the main window.</summary>
    class MainForm : Form
    {
        public string SelfTestDir;
        public MainForm() { throw new NotImplementedException(); }
        public void RunSelfTest() { throw new NotImplementedException(); }
    }
}
