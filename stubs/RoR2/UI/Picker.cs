// Stand-in for the game's pickup picker (Command essence, scrapper): the options and the panel's button grid.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2
{
    /// <summary>
    /// The game's controller also holds the offered options and handles the player's choice; this
    /// stub keeps only the Option struct.
    /// </summary>
    public class PickupPickerController : MonoBehaviour
    {
        [Serializable] public struct Option { public PickupIndex pickupIndex; public bool available; }
    }
}

namespace RoR2.UI
{
    // Builds one button per option under the grid, at most maxColumnCount to a row.
    public class PickupPickerPanel : MonoBehaviour
    {
        public GridLayoutGroup gridlayoutGroup;
        public GameObject buttonPrefab;
        public int maxColumnCount = 5;
        PickupPickerController.Option[] options = Array.Empty<PickupPickerController.Option>();
        UIElementAllocator<MPButton> buttonAllocator;

        public void SetPickupOptions(PickupPickerController.Option[] options) => global::On.RoR2.UI.PickupPickerPanel.SetPickupOptionsChain((self, o) => self.SetPickupOptionsPlain(o))(this, options);
        void SetPickupOptionsPlain(PickupPickerController.Option[] newOptions)
        {
            options = newOptions ?? Array.Empty<PickupPickerController.Option>();
            if (buttonAllocator == null)
                buttonAllocator = new UIElementAllocator<MPButton>((gridlayoutGroup ? gridlayoutGroup.transform : transform) as RectTransform, buttonPrefab) { onCreateElement = OnCreateButton };
            if (gridlayoutGroup)
            {
                gridlayoutGroup.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                gridlayoutGroup.constraintCount = Math.Max(1, Math.Min(options.Length, maxColumnCount));
            }
            buttonAllocator.AllocateElements(0);
            buttonAllocator.AllocateElements(options.Length);
        }
        void OnCreateButton(int index, MPButton button) => global::On.RoR2.UI.PickupPickerPanel.OnCreateButtonChain((self, i, b) => self.OnCreateButtonPlain(i, b))(this, index, button);
        void OnCreateButtonPlain(int index, MPButton button)
        {
            PickupPickerController.Option option = options[index];
            PickupDef def = PickupCatalog.GetPickupDef(option.pickupIndex);
            Image icon = button.image ? button.image : button.GetComponent<Image>();
            if (!icon) { icon = button.gameObject.AddComponent<Image>(); button.targetGraphic = icon; }
            icon.sprite = def?.iconSprite;
            button.interactable = option.available;
        }
    }
}
