/*
 * Sleeps in LateUpdate so each frame lasts at least 1/Cap seconds. A Cap of 0 or less turns this
 * off.
 */
using System.Threading;
using UnityEngine;

namespace MelteVan
{
    /// Holds the frame rate at the configured cap by sleeping after each frame in LateUpdate.
    internal class FpsCap : MonoBehaviour
    {
        public static int Cap;
        private float m_last;
        private void LateUpdate()
        {
            if (Cap <= 0) return;
            // Cap 60 gives 0.0167 s. With 0.010 s spent, it sleeps 6 ms, since the fraction is
            // truncated.
            float target = 1f / Cap;
            float spent = Time.realtimeSinceStartup - m_last;
            if (m_last > 0f && spent < target)
                Thread.Sleep(Mathf.Clamp((int)((target - spent) * 1000f), 0, 1000));
            m_last = Time.realtimeSinceStartup;
        }
    }
}
