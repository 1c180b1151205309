// Stand-in for TextMeshPro's text components: TMP_Text (text, color, alpha, font size) with its
// UI (TextMeshProUGUI) and world-space (TextMeshPro) forms; the text is kept, nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected bool m_isRichText = true;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public bool richText { get => m_isRichText; set => m_isRichText = value; }

        public float alpha
        {
            get => color.a;
            set { var c = color; c.a = value; color = c; }
        }

        public void SetText(string sourceText) => text = sourceText;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
