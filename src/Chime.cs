/*
 * Keeps the looping sound of every live chime in step. AddChime attaches the component to a
 * prefab, on its "attach" child when present. At Awake each instance joins a shared set and copies
 * its playback position from a master source. When an instance is destroyed, a remaining source is
 * picked as master.
 */
using UnityEngine;
using System.Collections.Generic;

namespace GalveNor
{
    public class Chime : MonoBehaviour
    {
        private static readonly HashSet<AudioSource> s_sources = new HashSet<AudioSource>();
        private static readonly object s_lock = new object();

        private static AudioSource s_master;
        private AudioSource m_source;

        public static void AddChime(GameObject prefab)
        {
            // Returns early if the prefab or any child, inactive included, already has a Chime, so
            // repeated registration passes add it only once.
            if (prefab == null || prefab.GetComponentInChildren<Chime>(true) != null)
                return;

            GameObject target = prefab;
            Transform attach = prefab.transform.Find("attach");
            if (attach != null)
                target = attach.gameObject;

            target.AddComponent<Chime>();
        }

        private void Awake()
        {
            m_source = GetComponentInChildren<AudioSource>();
            if (m_source == null)
            {
                UnityEngine.Debug.LogWarning($"[Chime] No AudioSource found on '{gameObject.name}'. Chime will not be registered.");
                return;
            }

            lock (s_lock)
            {
                s_sources.Add(m_source);
                if (s_master == null)
                {
                    s_master = m_source;
                }
                else if (s_master != m_source)
                {
                    // If we created a new audio source, then we need to make sure it's synched with the others
                    m_source.timeSamples = s_master.timeSamples;
                }
            }
            GetComponentInChildren<ZSFX>()?.Play();
        }

        private void OnDestroy()
        {
            if (m_source == null)
                return;

            lock (s_lock)
            {
                s_sources.Remove(m_source);

                // Cleared first so that an empty set leaves no master; otherwise the first source
                // enumerated takes over.
                s_master = null;
                foreach (AudioSource source in s_sources)
                {
                    s_master = source;
                    break;
                }
            }
        }
    }
}
