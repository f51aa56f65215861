using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace NorriDor {
  // Translates the game's own UI text, which RhLoc.T() calls never reach since these strings are not ours.
  [DefaultExecutionOrder(10000)]
  public class RhLocText : MonoBehaviour {
    /// <summary>
    /// Translated text is fitted from the size this component first saw, so repeated translations
    /// never shrink it step by step.
    /// </summary>
    TMP_Text tmp;
    Text legacy;
    string written;
    float baseSize = -1f;

    void Awake() {
      tmp = GetComponent<TMP_Text>();
      legacy = GetComponent<Text>();
    }

    void LateUpdate() {
      if (!RhLoc.Active) return;
      string cur = tmp != null ? tmp.text : (legacy != null ? legacy.text : null);
      // Text equal to what was last written is our own output, or text already found to have no
      // translation, so it is not looked up again each frame.
      if (cur == null || ReferenceEquals(cur, written) || cur == written) return;
      string t = RhLoc.T(cur);
      // Stored even when unchanged, so untranslatable text is not looked up again on every frame.
      written = t;
      if (ReferenceEquals(t, cur) || t == cur) return;
      if (tmp != null) {
        // Captured once, before the first write, as the auto-size maximum when auto-sizing is on.
        if (baseSize < 0f) baseSize = tmp.enableAutoSizing ? tmp.fontSizeMax : tmp.fontSize;
        tmp.text = t;
        RhLoc.Fit(tmp, baseSize);
      } else {
        if (baseSize < 0f) baseSize = legacy.resizeTextForBestFit ? legacy.resizeTextMaxSize : legacy.fontSize;
        legacy.text = t;
        RhLoc.Fit(legacy, (int)baseSize);
      }
    }
  }

  // Once a second, gives every text component that lacks one an RhLocText, so text created later is translated too.
  class RhLocSweep : MonoBehaviour {
    float next;

    void Update() {
      if (Time.unscaledTime < next) return;
      next = Time.unscaledTime + 1f;
      if (!RhLoc.Active) return;
      TMP_Text[] all = FindObjectsByType<TMP_Text>(FindObjectsSortMode.None);
      for (int i = 0; i < all.Length; i++)
        if (all[i].GetComponent<RhLocText>() == null) all[i].gameObject.AddComponent<RhLocText>();
      Text[] legacy = FindObjectsByType<Text>(FindObjectsSortMode.None);
      for (int i = 0; i < legacy.Length; i++)
        if (legacy[i].GetComponent<RhLocText>() == null) legacy[i].gameObject.AddComponent<RhLocText>();
    }
  }
}
