using System;
using UnityEngine;

namespace NaiLongFogSkins
{
    /// <summary>
    /// Persistent driver on the NaiLong.Retry object: each frame it retries the queued items, then
    /// writes the periodic summary when one is due.
    /// </summary>
    public sealed class RetryWatch : MonoBehaviour
    {
        /// <summary>
        /// Injected Il2Cpp component types need this pointer constructor.
        /// </summary>
        public RetryWatch(IntPtr p) : base(p) { }

        private void Update()
        {
            Targets.Tick();
            Targets.Beat();
        }
    }
}
