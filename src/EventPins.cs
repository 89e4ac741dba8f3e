/*
 * Keeps the event markers received from the server and mirrors them as map pins. OnPins reads a
 * count and then that many position and label pairs into a pending list, marks it dirty and calls
 * Apply. Apply only acts once the minimap exists, so the dirty flag keeps a received list waiting
 * for a later call. Clear removes the placed pins and resets state, so the next applied list is
 * placed silently.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MelteVan
{
    /// Holds the event markers sent by the crowd server and places them on the player's map.
    public static class EventPins
    {
        /// <summary>
        /// Holds the handles returned by AddPin, because pins can only be removed through these
        /// handles.
        /// </summary>
        private static readonly List<Minimap.PinData> s_pins = new List<Minimap.PinData>();
        private static readonly List<KeyValuePair<Vector3, string>> s_pending = new List<KeyValuePair<Vector3, string>>();
        private static bool s_dirty;
        /// <summary>
        /// Stays true until the first successful Apply, so the list that is first received is not
        /// announced.
        /// </summary>
        private static bool s_first = true;

        public static int Count { get { return s_pins.Count; } }

        /// Removes the old markers again.
        public static void Clear()
        {
            // A failing removal is swallowed so the local lists and flags below are still reset.
            try
            {
                if (Minimap.instance != null)
                {
                    foreach (Minimap.PinData pin in s_pins)
                        Minimap.instance.RemovePin(pin);
                }
            }
            catch {}
            s_pins.Clear();
            s_pending.Clear();
            s_dirty = false;
            s_first = true;
        }

        /// Receives the marker list from the server.
        public static void OnPins(ZPackage pkg)
        {
            try
            {
                int n = pkg.ReadInt();
                s_pending.Clear();
                for (int i = 0; i < n; i++)
                {
                    Vector3 p = pkg.ReadVector3();
                    string label = pkg.ReadString();
                    s_pending.Add(new KeyValuePair<Vector3, string>(p, label));
                }
                s_dirty = true;
                Apply();
                CrowdPlugin.Log.LogInfo("Event-Markierungen: " + n);
            }
            catch (System.Exception e)
            {
                CrowdPlugin.Log.LogWarning("Event-Markierungen: " + e.Message);
            }
        }

        /// Replaces the map pins with the received markers and announces a newly added one.
        public static void Apply()
        {
            // Returns without clearing the dirty flag when there is no minimap, so the pending
            // list is placed on a later call.
            if (!s_dirty || Minimap.instance == null) return;
            s_dirty = false;
            int before = s_pins.Count;
            try
            {
                foreach (Minimap.PinData pin in s_pins)
                    Minimap.instance.RemovePin(pin);
            }
            catch {}
            s_pins.Clear();
            foreach (KeyValuePair<Vector3, string> m in s_pending)
                s_pins.Add(Minimap.instance.AddPin(m.Key, Minimap.PinType.Icon3, m.Value, false, false, 0L));
            bool first = s_first;
            s_first = false;
            // Announces only when the pin count grew after the first apply: 2 pins before and 3
            // after shows the label of the last entry in received order, while an equal or smaller
            // count shows nothing.
            if (s_pins.Count > before && !first)
            {
                KeyValuePair<Vector3, string> last = s_pending[s_pending.Count - 1];
                Announcer.Show("NEW MARKER ON THE MAP", last.Value, 7f, true);
            }
        }
    }
}
