// Stand-in for UnityEngine.UI and TMPro: the UI components that the plugin adds keep their
// values; nothing is drawn and no layout pass runs.
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// These components only store their fields. No setter has side effects, so changing a value
    /// never marks anything for a rebuild.
    /// </summary>
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }
    public class RawImage : MaskableGraphic { }

    public class Outline : MonoBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout;
        public float minWidth, minHeight, preferredWidth, preferredHeight;
    }

    public class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment;
    }

    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth, childControlHeight, childForceExpandWidth, childForceExpandHeight;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize, spacing;
        public Constraint constraint;
        public int constraintCount;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }

    public class GraphicRaycaster : MonoBehaviour { }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        /// <summary>
        /// No pointer input reaches this button, so onClick runs only when code invokes it, and
        /// interactable is never read.
        /// </summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public bool interactable = true;
        public Graphic targetGraphic;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f, fontSizeMin, fontSizeMax;
        public bool richText = true, enableWordWrapping = true, enableAutoSizing;
        public TextAlignmentOptions alignment;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
