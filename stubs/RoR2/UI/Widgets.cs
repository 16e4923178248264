// Stand-in for the game's UI building blocks: buttons, texts, tooltips, event system lookups, element allocation, HUD.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class MPEventSystem : EventSystem
    {
        public enum InputSource { MouseAndKeyboard }
        public LocalUser localUser;
        public InputSource currentInputSource;
    }

    // The event system of the local user this UI belongs to; the host may assign one, else the current one is used.
    public class MPEventSystemLocator : MonoBehaviour
    {
        [SerializeField] MPEventSystem assigned;
        public MPEventSystem eventSystem { get => assigned ? assigned : EventSystem.current as MPEventSystem; set => assigned = value; }
    }

    public class MPButton : Button
    {
        public MPEventSystem eventSystem { get { var locator = GetComponentInParent<MPEventSystemLocator>(); return locator ? locator.eventSystem : EventSystem.current as MPEventSystem; } }
    }

    public class HGButton : MPButton { }

    public class HGTextMeshProUGUI : TextMeshProUGUI
    {
        public static TMP_FontAsset defaultLanguageFont;
    }

    // Tokens resolve through the language unless an override text is set.
    public class TooltipProvider : MonoBehaviour
    {
        public string titleToken = "", bodyToken = "", overrideTitleText = "", overrideBodyText = "";
        public Color titleColor = Color.white, bodyColor = Color.white;
    }

    // Writes its token's text into the label on the same object when it starts or is re-enabled.
    public class LanguageTextMeshController : MonoBehaviour
    {
        public string token;
        bool begun;
        void Start() { begun = true; Apply(); }
        void OnEnable() { if (begun) Apply(); }
        void Apply() { var label = GetComponent<TMP_Text>(); if (label && !string.IsNullOrEmpty(token)) label.text = Language.GetString(token); }
    }

    public class UIJuice : MonoBehaviour
    {
        public RectTransform panningRect;
    }

    // Keeps a nested canvas drawn above its parent canvas each frame while enabled.
    public class RefreshCanvasDrawOrder : MonoBehaviour
    {
        public Canvas canvas;
        public int canvasSortingOrderDelta = 1;
        void Awake() { if (!canvas) canvas = GetComponent<Canvas>(); }
        void Update()
        {
            if (!canvas) return;
            Canvas parent = transform.parent ? transform.parent.GetComponentInParent<Canvas>() : null;
            canvas.overrideSorting = true;
            canvas.sortingOrder = (parent ? parent.sortingOrder : 0) + canvasSortingOrderDelta;
        }
    }

    public class ViewableTag : MonoBehaviour { }

    // Fits the grid's cells to its width (keeping their aspect) for a set number of columns each frame while enabled.
    public class AdjustGridLayoutCellSize : MonoBehaviour
    {
        public int maxConstraintCount = 4;
        void LateUpdate()
        {
            var grid = GetComponent<GridLayoutGroup>();
            if (!grid || maxConstraintCount < 1 || grid.cellSize.x <= 0) return;
            float width = (((RectTransform)transform).rect.width - grid.padding.horizontal - grid.spacing.x * (maxConstraintCount - 1)) / maxConstraintCount;
            if (width > 0) grid.cellSize = new Vector2(width, width * grid.cellSize.y / grid.cellSize.x);
        }
    }

    // Keeps `elements` at the asked count: new ones are cloned from the prefab (or built bare) under the container.
    public class UIElementAllocator<T> where T : Component
    {
        public delegate void ElementOperationDelegate(int index, T element);
        public readonly RectTransform containerTransform;
        public readonly GameObject elementPrefab;
        public ElementOperationDelegate onCreateElement;
        readonly List<T> list = new List<T>();
        public readonly ReadOnlyCollection<T> elements;
        public UIElementAllocator(RectTransform containerTransform, GameObject elementPrefab) { this.containerTransform = containerTransform; this.elementPrefab = elementPrefab; elements = list.AsReadOnly(); }
        public void AllocateElements(int desiredCount)
        {
            for (int i = list.Count - 1; i >= 0 && i >= desiredCount; i--)
            {
                T element = list[i];
                list.RemoveAt(i);
                if (element) { element.gameObject.SetActive(false); Object.Destroy(element.gameObject); }
            }
            while (list.Count < desiredCount)
            {
                GameObject go = elementPrefab ? Object.Instantiate(elementPrefab, containerTransform, false) : new GameObject(typeof(T).Name, typeof(RectTransform));
                if (!elementPrefab) go.transform.SetParent(containerTransform, false);
                go.SetActive(true);
                T element = go.GetComponent<T>();
                if (!element) element = go.AddComponent<T>();
                list.Add(element);
                onCreateElement?.Invoke(list.Count - 1, element);
            }
        }
    }

    public class HUD : MonoBehaviour
    {
        public CharacterMaster targetMaster;
    }
}

namespace RoR2.UI.SkinControllers
{
    public class ButtonSkinController : MonoBehaviour { }
}
