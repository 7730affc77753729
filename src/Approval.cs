using System.Drawing.Drawing2D;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RoCaptain {
    /// <summary>One change awaiting an answer. The card and the worker share it; both may set it.</summary>
    class Approval {
        public string Title, Detail;
        public bool IsDelete;
        public bool Resolved, Allowed;
        readonly ManualResetEvent done = new ManualResetEvent(false);

        /// <summary>
        /// The first answer wins; later calls from either side are ignored.
        /// </summary>
        public void Resolve(bool allow) {
            // The check and the answer are one step under the lock, so the card and the worker
            // can't both pass the check and the later answer can't overwrite the first.
            lock (done) {
                if (Resolved) return;
                Allowed = allow;
                Resolved = true;
            }
            done.Set();
        }

        /// <summary>
        /// True only for an allow. A timeout without an answer returns false but leaves the
        /// approval unresolved.
        /// </summary>
        public bool Wait(int ms) {
            done.WaitOne(ms);
            lock (done) return Resolved && Allowed;
        }
    }
}
