using System;
using System.ComponentModel;

namespace PelneVio.utils
{
    public static class CUtil
    {
        /// <summary>
        /// Runs the action on the thread that owns obj, waiting for it when called from another
        /// thread. Without obj (no host yet) the action runs on the calling thread.
        /// </summary>
        public static void InvokeIfRequired(this ISynchronizeInvoke obj, Action<ISynchronizeInvoke> action)
        {
            if (obj != null && obj.InvokeRequired)
            {
                obj.Invoke(action, new object[] { obj });
            }
            else
            {
                action(obj);
            }
        }
    }
}
