/*
 * Mutes every AudioSource under a network view, including inactive children, and stores each
 * source's previous mute flag so Restore can put the flags back and then remove the component.
 * Ensure does nothing when the component already exists or no sources are found.
 */
using System.Collections.Generic;
using UnityEngine;

namespace InstaPort {
  internal sealed class RemotePresentation : MonoBehaviour {
    static readonly List<AudioSource> scratch = new List<AudioSource>();
    AudioSource[] audio;
    bool[] mute;

    internal static void Ensure(ZNetView view) {
      if (!view || view.GetComponent<RemotePresentation>()) return;
      try {
        scratch.Clear(); view.GetComponentsInChildren(true, scratch); if (scratch.Count == 0) return;
        var added = view.gameObject.AddComponent<RemotePresentation>();
        added.audio = scratch.ToArray(); added.mute = new bool[added.audio.Length];
        for (var i = 0; i < added.audio.Length; i++) { added.mute[i] = added.audio[i].mute; added.audio[i].mute = true; }
      } finally { scratch.Clear(); }
    }

    public void Restore() {
      if (audio != null)
        for (var i = 0; i < audio.Length; i++) if (audio[i]) audio[i].mute = mute[i];
      audio = null; Destroy(this);
    }
  }
}
