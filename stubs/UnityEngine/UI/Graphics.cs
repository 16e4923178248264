// Stand-in for the Unity engine UI: Graphic, MaskableGraphic, Image, Selectable and Button.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;
namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] protected Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        [SerializeField] Material m_Material;
        public virtual Material material { get => m_Material; set => m_Material = value; }
        /// <summary>
        /// The mesh stays empty in this stub. Unity's Graphic fills a quad over its rect in the
        /// graphic's color.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
        static Material defaultMaterial;
        public static Material defaultGraphicMaterial => defaultMaterial ??= new Material(Shader.Find("UI/Default"));
    }
    /// <summary>
    /// Clipping is never recalculated in this stub. Unity recomputes masking against parent
    /// RectMask2D components here.
    /// </summary>
    public abstract class MaskableGraphic : Graphic { public virtual void RecalculateClipping() { } }
    public class Image : MaskableGraphic
    {
        [SerializeField] Sprite m_Sprite;
        /// <summary>
        /// Only Simple is defined here, while Unity's Image.Type also has Sliced, Tiled and Filled.
        /// </summary>
        public enum Type { Simple }
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Type type; public bool preserveAspect; public float pixelsPerUnitMultiplier = 1;
    }
    [Serializable] public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor; public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = new Color(.96f, .96f, .96f), pressedColor = new Color(.78f, .78f, .78f), selectedColor = new Color(.96f, .96f, .96f), disabledColor = new Color(.78f, .78f, .78f, .5f), colorMultiplier = 1, fadeDuration = .1f };
    }
    [Serializable] public struct SpriteState { }
    public class Selectable : UIBehaviour
    {
        public enum Transition { ColorTint = 1 }
        [SerializeField] Transition m_Transition = Transition.ColorTint; [SerializeField] SpriteState m_SpriteState;
        public Transition transition { get => m_Transition; set => m_Transition = value; }
        public SpriteState spriteState { get => m_SpriteState; set => m_SpriteState = value; }
        [SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] Graphic m_TargetGraphic;
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
        [SerializeField] Navigation m_Navigation = new Navigation { mode = Navigation.Mode.Automatic };
        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }
        public Image image { get => m_TargetGraphic as Image; set => m_TargetGraphic = value; }
    }
    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
    }
}
