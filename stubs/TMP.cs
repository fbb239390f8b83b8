// Stand-in for TextMeshPro: text components with a plain size estimate from the string length and
// font size, dropdowns whose Show lays out one item row per option, and input fields.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, BottomLeft = 1025 }
    public enum TextOverflowModes { Overflow = 0 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Underline = 4 }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_TextInfo : Il2CppSystem.Object
    {
        public int characterCount;
    }

    public class TMP_Text : MaskableGraphic
    {
        string textValue = "";
        public string text { get => textValue; set => textValue = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36;
        public float fontSizeMin { get; set; } = 18;
        public float fontSizeMax { get; set; } = 72;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public float characterSpacing { get; set; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        /// <summary>The text with its rich-text tags left out.</summary>
        internal static string Visible(string s) => Regex.Replace(s ?? "", "<[^>]*>", "");

        /// <summary>
        /// A new object on every read, with only characterCount set to the length after tags are
        /// stripped; TextMeshPro keeps one text info that its mesh update fills with per-character
        /// data.
        /// </summary>
        public TMP_TextInfo textInfo => new() { characterCount = Visible(text).Length };
        /// <summary>A plain estimate: half the font size per character, 1.2 font sizes per line.</summary>
        public Vector2 GetPreferredValues(string s, float width, float height)
        {
            // The width and height arguments are ignored, so lines never wrap; TextMeshPro
            // measures with the font's glyph metrics and wraps to the given width when word
            // wrapping is on.
            var lines = Visible(s).Split('\n');
            float w = 0; foreach (var l in lines) w = Math.Max(w, l.Length * fontSize * 0.5f);
            return new Vector2(w, lines.Length * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData : Il2CppSystem.Object
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }
        public class DropdownEvent : UnityEvent<int> { }

        int valueIndex;
        GameObject list;
        public Il2CppSystem.Collections.Generic.List<OptionData> options { get; set; } = new();
        public DropdownEvent onValueChanged { get; set; } = new();
        public RectTransform template { get; set; }
        public TMP_Text captionText { get; set; }
        public bool IsExpanded => list != null && list.activeSelf;

        public int value
        {
            get => valueIndex;
            set { if (SetValueWithoutNotifyChanged(value)) onValueChanged.Invoke(valueIndex); }
        }
        public void SetValueWithoutNotify(int input) => SetValueWithoutNotifyChanged(input);
        bool SetValueWithoutNotifyChanged(int input)
        {
            int v = options.Count == 0 ? 0 : Math.Clamp(input, 0, options.Count - 1);
            if (v == valueIndex) return false;
            valueIndex = v;
            RefreshShownValue();
            return true;
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = valueIndex < options.Count ? options[valueIndex].text : "";
        }
        public void ClearOptions() { options.Clear(); valueIndex = 0; RefreshShownValue(); }
        public void AddOptions(Il2CppSystem.Collections.Generic.List<string> texts)
        {
            foreach (var t in texts) options.Add(new OptionData(t));
            RefreshShownValue();
        }

        /// <summary>
        /// Opens the list: a copy of the template named "Dropdown List" under the dropdown, with one
        /// row per option named "Item k: text", each a Toggle with a text child; a click picks it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Show()
        {
            // Only expansion and an empty option list stop it here; TextMeshPro's Show also
            // returns early when the dropdown is not active or not interactable.
            if (IsExpanded || options.Count == 0) return;
            if (list != null) Destroy(list);
            list = template != null ? Instantiate(template.gameObject, transform, false) : new GameObject("Dropdown List", typeof(RectTransform));
            list.name = "Dropdown List";
            list.transform.SetParent(transform, false);
            list.SetActive(true);
            var content = list.GetComponent<ScrollRect>()?.content ?? (RectTransform)list.transform;
            for (int i = 0; i < options.Count; i++)
            {
                var item = new GameObject("Item " + i + ": " + options[i].text, typeof(RectTransform));
                item.transform.SetParent(content, false);
                var rt = (RectTransform)item.transform;
                rt.sizeDelta = new Vector2(((RectTransform)transform).sizeDelta.x, 40);
                rt.anchoredPosition = new Vector2(0, -40 * (i + 1));
                var toggle = item.AddComponent<Toggle>();
                toggle.SetIsOnWithoutNotify(i == valueIndex);
                int k = i;
                toggle.onValueChanged.AddListener(new Action<bool>(on => { if (on) { value = k; Hide(); } }));
                var label = new GameObject("Item Label", typeof(RectTransform));
                label.transform.SetParent(item.transform, false);
                label.AddComponent<TextMeshProUGUI>().text = options[i].text;
            }
        }

        public void Hide()
        {
            if (list == null) return;
            // Destroys the list at once; TextMeshPro fades the list out and destroys it after a
            // short delay.
            Destroy(list);
            list = null;
        }
    }

    public class TMP_InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        public void SetTextWithoutNotify(string value) { if (textComponent != null) textComponent.text = value ?? ""; }
        public OnChangeEvent onValueChanged { get; set; } = new();
        public SubmitEvent onEndEdit { get; set; } = new();
        public SubmitEvent onSubmit { get; set; } = new();
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
    }
}
