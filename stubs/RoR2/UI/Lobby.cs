// Stand-in for the game's character select screen parts: controller, survivor bar and icons, loadout panel, header tabs, rule strips.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RoR2
{
    // Lays out one icon per visible survivor in the grid; the picked icon follows the local player's survivor choice.
    public class CharacterSelectBarController : MonoBehaviour
    {
        public GridLayoutGroup iconContainerGrid;
        public GameObject choiceButtonPrefab;
        public SurvivorIconController pickedIcon;
        UIElementAllocator<SurvivorIconController> icons;
        NetworkUser User => GetComponentInParent<MPEventSystemLocator>()?.eventSystem?.localUser?.currentNetworkUser;
        void Start() => Build();
        void Build() => global::On.RoR2.CharacterSelectBarController.BuildChain(self => self.BuildPlain())(this);
        void BuildPlain()
        {
            List<SurvivorDef> survivors = SurvivorCatalog.orderedSurvivorDefs.Where(d => d && !d.hidden).ToList();
            icons ??= new UIElementAllocator<SurvivorIconController>((iconContainerGrid ? iconContainerGrid.transform : transform) as RectTransform, choiceButtonPrefab);
            icons.AllocateElements(survivors.Count);
            for (int i = 0; i < survivors.Count; i++) { icons.elements[i].survivorDef = survivors[i]; icons.elements[i].transform.SetSiblingIndex(i); }
            SyncPicked();
        }
        void Update() => SyncPicked();
        void SyncPicked()
        {
            NetworkUser user = User;
            if (icons == null || !user) return;
            SurvivorDef chosen = user.GetSurvivorPreference();
            pickedIcon = icons.elements.FirstOrDefault(i => i && chosen && i.survivorDef == chosen);
        }
        public void PickIcon(SurvivorIconController icon)
        {
            pickedIcon = icon;
            NetworkUser user = User;
            if (user && icon) user.SetSurvivorPreferenceClient(icon.survivorDef);
        }
    }
}

namespace RoR2.UI
{
    public class SurvivorIconController : MonoBehaviour
    {
        public SurvivorDef survivorDef;
        public HGButton hgButton;
        /// <summary>
        /// Only a click listener is wired here; the game's survivor icon also shows the survivor's
        /// portrait and marks survivors the user has not unlocked.
        /// </summary>
        void Awake()
        {
            if (!hgButton) hgButton = GetComponent<HGButton>();
            if (!hgButton) hgButton = gameObject.AddComponent<HGButton>();
            hgButton.onClick.AddListener(() => GetComponentInParent<CharacterSelectBarController>()?.PickIcon(this));
        }
    }

    public class CharacterSelectController : MonoBehaviour
    {
        public TextMeshProUGUI survivorName, survivorDescription;
        public GameObject activeSurvivorInfoPanel, loadoutHeaderButton;
        public MPButton readyButton, unreadyButton;
        public RectTransform skillStripContainer;
        public GameObject skillStripPrefab, skillStripFillerPrefab;
        const int minimumSkillStripCount = 4;
        UIElementAllocator<RectTransform> skillStripAllocator, skillStripFillerAllocator;
        bool shouldRebuild = true;
        SurvivorDef currentSurvivorDef;
        MPEventSystemLocator eventSystemLocator;

        void Awake() => global::On.RoR2.UI.CharacterSelectController.AwakeChain(self => self.AwakePlain())(this);
        void AwakePlain() { eventSystemLocator = GetComponent<MPEventSystemLocator>(); shouldRebuild = true; }
        public void SetSurvivorInfoPanelActive(bool active) { if (activeSurvivorInfoPanel) activeSurvivorInfoPanel.SetActive(active); }

        // The shown survivor is the local player's choice, else the survivor bar's picked icon.
        SurvivorDef ChosenSurvivor()
        {
            NetworkUser user = eventSystemLocator ? eventSystemLocator.eventSystem?.localUser?.currentNetworkUser : null;
            if (user) return user.GetSurvivorPreference();
            return GetComponentInChildren<CharacterSelectBarController>(true)?.pickedIcon?.survivorDef;
        }
        void Update()
        {
            SurvivorDef chosen = ChosenSurvivor();
            if (chosen != currentSurvivorDef) { currentSurvivorDef = chosen; shouldRebuild = true; }
            if (!shouldRebuild) return;
            shouldRebuild = false;
            RebuildLocal(false);
        }

        void RebuildLocal(bool deselectButtons) => global::On.RoR2.UI.CharacterSelectController.RebuildLocalChain((self, d) => self.RebuildLocalPlain(d))(this, deselectButtons);
        void RebuildLocalPlain(bool deselectButtons)
        {
            SurvivorDef survivor = currentSurvivorDef;
            if (survivorName) survivorName.text = survivor ? Language.GetString(survivor.displayNameToken) : "";
            if (survivorDescription) survivorDescription.text = survivor ? Language.GetString(survivor.descriptionToken) : "";
            // The strips show each visible slot's variant from the player's loadout; the loadout panel shows the same body.
            LocalUser user = eventSystemLocator ? eventSystemLocator.eventSystem?.localUser : null;
            BodyIndex body = survivor ? BodyCatalog.FindBodyIndex(survivor.bodyPrefab) : BodyIndex.None;
            GenericSkill[] all = BodyCatalog.GetBodyPrefabSkillSlots(body) ?? Array.Empty<GenericSkill>();
            var shown = Enumerable.Range(0, all.Length).Where(i => all[i] && !all[i].hideInLoadoutSelect && all[i].skillFamily).ToArray();
            RectTransform container = skillStripContainer ? skillStripContainer : transform as RectTransform;
            skillStripAllocator ??= new UIElementAllocator<RectTransform>(container, skillStripPrefab);
            skillStripFillerAllocator ??= new UIElementAllocator<RectTransform>(container, skillStripFillerPrefab);
            skillStripAllocator.AllocateElements(shown.Length);
            for (int i = 0; i < shown.Length; i++)
            {
                SkillFamily family = all[shown[i]].skillFamily;
                uint variant = user?.userProfile?.loadout.bodyLoadoutManager.GetSkillVariant(body, shown[i]) ?? family.defaultVariantIndex;
                FillStrip(skillStripAllocator.elements[i], variant < family.variants.Length ? family.variants[variant].skillDef : family.defaultSkillDef);
            }
            skillStripFillerAllocator.AllocateElements(Math.Max(0, minimumSkillStripCount - shown.Length));
            int index = 0;
            foreach (RectTransform strip in skillStripAllocator.elements.Concat(skillStripFillerAllocator.elements)) if (strip && strip.parent == container) strip.SetSiblingIndex(index++);
            LoadoutPanelController loadout = GetComponentInChildren<LoadoutPanelController>(true);
            if (loadout) loadout.SetDisplayData(new LoadoutPanelController.DisplayData { userProfile = user?.userProfile, bodyIndex = body });
            if (deselectButtons && EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
        }
        static void FillStrip(RectTransform strip, SkillDef def)
        {
            Image icon = strip.Find("Inner/Icon")?.GetComponent<Image>();
            if (icon) icon.sprite = def ? def.icon : null;
            TMP_Text name = strip.Find("Inner/SkillDescriptionPanel/SkillName")?.GetComponent<TMP_Text>();
            if (name) name.text = def ? Language.GetString(def.skillNameToken) : "";
            TMP_Text description = strip.Find("Inner/SkillDescriptionPanel/SkillDescription")?.GetComponent<TMP_Text>();
            if (description) description.text = def ? Language.GetString(def.skillDescriptionToken) : "";
        }
    }

    // One row per skill slot of the shown body that is not hidden from loadout selection, with a button per variant.
    public class LoadoutPanelController : MonoBehaviour
    {
        public struct DisplayData { public UserProfile userProfile; public BodyIndex bodyIndex; }
        class Row
        {
            internal RectTransform rowPanelTransform;
            public List<ButtonData> rowData = new List<ButtonData>();
        }
        struct ButtonData { public MPButton button; public int defIndex; }
        readonly List<Row> rows = new List<Row>();
        DisplayData currentDisplayData = new DisplayData { bodyIndex = BodyIndex.None };

        public void SetDisplayData(DisplayData displayData)
        {
            if (displayData.bodyIndex == currentDisplayData.bodyIndex && displayData.userProfile == currentDisplayData.userProfile) return;
            currentDisplayData = displayData;
            Rebuild();
        }
        void Rebuild() => global::On.RoR2.UI.LoadoutPanelController.RebuildChain(self => self.RebuildPlain())(this);
        void RebuildPlain()
        {
            foreach (Row row in rows) if (row.rowPanelTransform) { row.rowPanelTransform.gameObject.SetActive(false); Object.Destroy(row.rowPanelTransform.gameObject); }
            rows.Clear();
            GenericSkill[] slots = BodyCatalog.GetBodyPrefabSkillSlots(currentDisplayData.bodyIndex) ?? Array.Empty<GenericSkill>();
            for (int slotIndex = 0; slotIndex < slots.Length; slotIndex++)
            {
                GenericSkill slot = slots[slotIndex];
                if (!slot || slot.hideInLoadoutSelect || !slot.skillFamily) continue;
                var row = new Row { rowPanelTransform = NewRect(transform, "Row") };
                NewRect(row.rowPanelTransform, "SlotLabel").gameObject.AddComponent<TextMeshProUGUI>().text = slot.skillName ?? slot.skillFamily.name;
                RectTransform buttons = NewRect(row.rowPanelTransform, "ButtonContainer");
                SkillFamily.Variant[] variants = slot.skillFamily.variants;
                for (int v = 0; v < variants.Length; v++)
                {
                    HGButton button = NewRect(buttons, "Choice").gameObject.AddComponent<HGButton>();
                    Image image = button.gameObject.AddComponent<Image>();
                    image.sprite = variants[v].skillDef ? variants[v].skillDef.icon : null;
                    button.targetGraphic = image;
                    TooltipProvider tip = button.gameObject.AddComponent<TooltipProvider>();
                    tip.titleToken = variants[v].skillDef ? variants[v].skillDef.skillNameToken : "";
                    tip.bodyToken = variants[v].skillDef ? variants[v].skillDef.skillDescriptionToken : "";
                    int slotCopy = slotIndex; uint variant = (uint)v;
                    // Any variant's button writes the loadout here with no unlock check; the
                    // game's loadout panel shows variants the profile has not unlocked as locked
                    // and does not let them be picked.
                    button.onClick.AddListener(() => { if (currentDisplayData.userProfile == null) return; currentDisplayData.userProfile.loadout.bodyLoadoutManager.SetSkillVariant(currentDisplayData.bodyIndex, slotCopy, variant); Rebuild(); });
                    row.rowData.Add(new ButtonData { button = button, defIndex = v });
                }
                rows.Add(row);
            }
        }
        static RectTransform NewRect(Transform parent, string name)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }
    }

    // Tabs: choosing a header shows its root page, hides the others and moves the highlight onto its button.
    public class HGHeaderNavigationController : MonoBehaviour
    {
        [Serializable] public class Header
        {
            public MPButton headerButton;
            public string headerName;
            public TextMeshProUGUI tmpHeaderText;
            public GameObject headerRoot;
            public bool isPrimaryPlayerOnly, AreConsolePlatformsSupported;
        }
        public List<Header> headers = new List<Header>();
        public GameObject headerHighlightObject;
        public int currentHeaderIndex { get; private set; } = -1;
        void Start()
        {
            foreach (Header header in headers.ToArray()) { string name = header.headerName; if (header.headerButton) header.headerButton.onClick.AddListener(() => ChooseHeader(name)); }
            if (currentHeaderIndex < 0) ChooseFirstHeader();
        }
        public void ChooseFirstHeader() { if (headers.Count > 0) ChooseHeader(headers[0].headerName); else currentHeaderIndex = -1; }
        public void ChooseHeader(string headerName)
        {
            int index = headers.FindIndex(h => h.headerName == headerName);
            if (index < 0) return;
            currentHeaderIndex = index;
            for (int i = 0; i < headers.Count; i++) if (headers[i].headerRoot) headers[i].headerRoot.SetActive(i == index);
            MPButton button = headers[index].headerButton;
            if (headerHighlightObject && button) { headerHighlightObject.transform.SetParent(button.transform, false); headerHighlightObject.SetActive(true); }
        }
    }

    // One rule's choices side by side; the container is moved each frame so the current choice shows.
    public class RuleBookViewerStrip : MonoBehaviour
    {
        public GameObject choicePrefab;
        public RectTransform choiceContainer;
        public List<RuleChoiceController> choiceControllers = new List<RuleChoiceController>();
        public int currentDisplayChoiceIndex;

        public void SetData(List<RuleChoiceDef> newChoices, int choiceIndex) => global::On.RoR2.UI.RuleBookViewerStrip.SetDataChain((self, c, i) => self.SetDataPlain(c, i))(this, newChoices, choiceIndex);
        void SetDataPlain(List<RuleChoiceDef> newChoices, int choiceIndex)
        {
            newChoices ??= new List<RuleChoiceDef>();
            RectTransform container = choiceContainer ? choiceContainer : transform as RectTransform;
            choiceControllers.RemoveAll(c => !c);
            while (choiceControllers.Count > newChoices.Count)
            {
                RuleChoiceController last = choiceControllers[choiceControllers.Count - 1];
                choiceControllers.RemoveAt(choiceControllers.Count - 1);
                last.gameObject.SetActive(false); Object.Destroy(last.gameObject);
            }
            while (choiceControllers.Count < newChoices.Count)
            {
                GameObject go = choicePrefab ? Object.Instantiate(choicePrefab, container, false) : new GameObject("RuleChoice", typeof(RectTransform));
                if (!choicePrefab) go.transform.SetParent(container, false);
                RuleChoiceController controller = go.GetComponent<RuleChoiceController>();
                choiceControllers.Add(controller ? controller : go.AddComponent<RuleChoiceController>());
            }
            for (int i = 0; i < newChoices.Count; i++) choiceControllers[i].SetChoice(newChoices[i]);
            int found = newChoices.FindIndex(c => c != null && c.localIndex == choiceIndex);
            if (found >= 0) currentDisplayChoiceIndex = found;
            currentDisplayChoiceIndex = Mathf.Clamp(currentDisplayChoiceIndex, 0, Math.Max(0, newChoices.Count - 1));
        }
        void Update() => UpdatePosition();
        void UpdatePosition() => global::On.RoR2.UI.RuleBookViewerStrip.UpdatePositionChain(self => self.UpdatePositionPlain())(this);
        void UpdatePositionPlain()
        {
            if (!choiceContainer || choiceControllers.Count == 0 || !choiceControllers[0]) return;
            float width = ((RectTransform)choiceControllers[0].transform).rect.width;
            choiceContainer.anchoredPosition = new Vector2(-currentDisplayChoiceIndex * width, choiceContainer.anchoredPosition.y);
        }
    }

    public class RuleChoiceController : MonoBehaviour
    {
        public RuleChoiceDef choiceDef;
        public TooltipProvider tooltipProvider;
        public void SetChoice(RuleChoiceDef newChoiceDef)
        {
            choiceDef = newChoiceDef;
            if (tooltipProvider) { tooltipProvider.titleToken = choiceDef?.tooltipNameToken ?? ""; tooltipProvider.bodyToken = choiceDef?.tooltipBodyToken ?? ""; }
        }
    }

    // A rule category: header tinted with the category color, one strip per rule offering its available choices.
    public class RuleCategoryController : MonoBehaviour
    {
        public Image[] headerColorImages = Array.Empty<Image>();
        public GameObject editCategoryButtonObject, stripPrefab;
        public RectTransform stripContainer;
        UIElementAllocator<RuleBookViewerStrip> strips;

        public void SetData(RuleCategoryDef categoryDef, RuleChoiceMask availability, RuleBook ruleBook) => global::On.RoR2.UI.RuleCategoryController.SetDataChain((self, c, a, b) => self.SetDataPlain(c, a, b))(this, categoryDef, availability, ruleBook);
        void SetDataPlain(RuleCategoryDef categoryDef, RuleChoiceMask availability, RuleBook ruleBook)
        {
            foreach (Image image in headerColorImages) if (image && categoryDef != null) image.color = categoryDef.color;
            var shown = new List<(RuleDef rule, List<RuleChoiceDef> choices)>();
            foreach (RuleDef rule in categoryDef?.children ?? new List<RuleDef>())
            {
                List<RuleChoiceDef> choices = rule.choices.Where(c => availability == null || availability[c.globalIndex]).ToList();
                if (choices.Count > 0) shown.Add((rule, choices));
            }
            strips ??= new UIElementAllocator<RuleBookViewerStrip>(stripContainer ? stripContainer : transform as RectTransform, stripPrefab);
            strips.AllocateElements(shown.Count);
            for (int i = 0; i < shown.Count; i++)
                strips.elements[i].SetData(shown[i].choices, ruleBook?.GetRuleChoice(shown[i].rule)?.localIndex ?? shown[i].rule.defaultChoiceIndex);
        }
    }
}
