using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfRoR2.Expansion;

/// <summary>
/// LobbyRowLayout is the base for the row components the scroll panel drives: Arrange(width)
/// changes the row through a shared LobbyRowState, and rollback happens once. LobbySkillRow finds
/// the native skill card parts by child name, measures the wrapped title and description at the
/// available width, and sizes the card to fit with the icon on the left.
/// </summary>
internal abstract class LobbyRowLayout:MonoBehaviour {
	protected readonly LobbyRowState state=new();
	/// <summary>
	/// Makes sure rollback runs only once, whether through Restore or OnDestroy.
	/// </summary>
	bool restored;

	internal abstract void Arrange(float width);

	protected RectTransform Row => (RectTransform)transform;

	/// <summary>
	/// Flexible width with no preferred width lets the parent stretch the row; setting min and
	/// preferred height to the same value fixes the height the layout group gives it.
	/// </summary>
	protected void Size(float width,float height) {
		state.Rect(Row);
		LayoutElement element=state.Element(Row);
		element.enabled=true;
		element.ignoreLayout=false;
		element.minWidth=0f;
		element.preferredWidth=-1f;
		element.flexibleWidth=1f;
		element.minHeight=element.preferredHeight=height;
		element.flexibleHeight=0f;
		Row.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,width);
	}

	internal void Restore() {
		if(restored)
			return;
		restored=true;
		Cleanup();
		state.Restore();
		// Destroy triggers OnDestroy, which finds restored already set and does nothing.
		Destroy(this);
	}

	void OnDestroy() {
		if(!restored) {
			restored=true;
			Cleanup();
			state.Restore();
		}
	}

	protected virtual void Cleanup() {}
}

/// <summary>Wraps native skill descriptions inside the scroll viewport.</summary>
internal sealed class LobbySkillRow:LobbyRowLayout {
	internal override void Arrange(float width) {
		RectTransform inner=Row.Find("Inner") as RectTransform;
		// Rows without an Inner child are kept out of the content layout instead of being
		// arranged.
		if(!inner) {
			state.Element(Row).enabled=true;
			state.Element(Row).ignoreLayout=true;
			return;
		}
		RectTransform icon=inner.Find("Icon") as RectTransform;
		RectTransform panel=inner.Find("SkillDescriptionPanel") as RectTransform;
		TextMeshProUGUI title=panel
			?panel.Find("SkillName")?.GetComponent<TextMeshProUGUI>():null;
		TextMeshProUGUI desc=panel
			?panel.Find("SkillDescription")?.GetComponent<TextMeshProUGUI>():null;
		// The icon is optional, but if the panel or either text is missing, nothing is recorded or
		// changed.
		if(!panel||!title||!desc)
			return;
		state.Rect(inner);
		state.Rect(panel);
		state.Rect(icon);
		state.Text(title,24f);
		state.Text(desc,20f);
		// Text gets the width less 108, but never less than 100. The title is measured 42 narrower
		// to match the right inset Top gives it, and is at least 28 tall.
		float textWidth=Mathf.Max(100f,width-108f);
		float titleHeight=Mathf.Max(28f,
			title.GetPreferredValues(title.text,Mathf.Max(60f,textWidth-42f),
				float.PositiveInfinity).y);
		float descHeight=desc.GetPreferredValues(desc.text,textWidth,
			float.PositiveInfinity).y;
		// For example, width 500 gives textWidth 392; a title of 28 and a description of 50 give
		// max(80, 80, 28+64+16), which is 108.
		Size(width,LobbyLayoutRules.SkillRowHeight(64f,titleHeight,descHeight+14f));
		NativeWidgets.Stretch(inner,0f,0f,1f,1f);
		inner.offsetMin=new(2f,2f);
		inner.offsetMax=new(-2f,-2f);
		if(icon) {
			icon.anchorMin=icon.anchorMax=new(0f,1f);
			icon.pivot=new(0f,1f);
			icon.sizeDelta=new(64f,64f);
			icon.anchoredPosition=new(6f,-10f);
		}
		NativeWidgets.Stretch(panel,0f,0f,1f,1f);
		panel.offsetMin=new(84f,8f);
		panel.offsetMax=new(-16f,-10f);
		Top(title.rectTransform,0f,titleHeight,-42f);
		Top(desc.rectTransform,titleHeight+6f,descHeight,0f);
		// Runs on every Arrange, but canvases already recorded are skipped.
		state.Mask(Row);
	}

	/// <summary>
	/// Pins rect to its parent's top edge across the full width, down units below the top, with a
	/// fixed height; right is sizeDelta.x, so a negative value narrows it.
	/// </summary>
	static void Top(RectTransform rect,float down,float height,float right) {
		rect.anchorMin=new(0f,1f);
		rect.anchorMax=Vector2.one;
		rect.pivot=new(0f,1f);
		rect.sizeDelta=new(right,height);
		rect.anchoredPosition=new(0f,-down);
	}
}
