// Stand-in for Unity's UI module (UnityEngine.UI) and TextMeshPro (TMPro): components that hold
// the texts, colours and textures src/ sets; nothing is drawn.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { public Sprite sprite; }
    public class RawImage : MaskableGraphic { public Texture texture; public Rect uvRect = new Rect(0, 0, 1, 1); }
    public class Text : MaskableGraphic { public string text = ""; }
    public class RectMask2D : Behaviour { }
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }
    public class AspectRatioFitter : Behaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode;
        public float aspectRatio = 1f;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516, Bottom = 1026 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    /// <summary>
    /// Reports success for any string without adding glyphs, whereas TextMeshPro returns false when
    /// characters cannot be added.
    /// </summary>
    public class TMP_FontAsset : Object { public bool TryAddCharacters(string s) => true; }
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
        public bool enableWordWrapping = true;
    }
    public class TextMeshProUGUI : TMP_Text { }
}
