/*
 * Wraps a native lobby row container in a clipped vertical scroll view. On first use it turns off
 * the container's own VerticalLayoutGroup and ContentSizeFitter and copies their padding, spacing
 * and alignment onto a new content rect inside a masked viewport. Refresh and RefreshSkills read
 * the game's private row lists by reflection, move each row into that content in order and mark
 * the panel dirty. LateUpdate then has each row's LobbyRowLayout arrange itself to the viewport
 * width, and Update scrolls a newly focused row into view. RestoreAll undoes all of it, returning
 * rows to their host and re-enabling the native components.
 */
using System.Collections.Generic;
using System.Reflection;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QualityOfRoR2.Expansion;

/// <summary>Native vertical row viewport for lobby loadout and skill rows.</summary>
internal sealed class LoadoutScrollPanel:MonoBehaviour {
	/// <summary>
	/// Every initialized panel, so RestoreAll can reach them; EnsureInitialized adds entries and
	/// OnDestroy removes them.
	/// </summary>
	static readonly List<LoadoutScrollPanel> active=new();
	/// <summary>
	/// If one of these reflected lookups comes back null, the Refresh method that needs it returns
	/// without changing anything.
	/// </summary>
	static readonly FieldInfo rowsField=typeof(LoadoutPanelController).GetField("rows",BindingFlags.Instance|BindingFlags.NonPublic);
	static readonly FieldInfo skillsField=typeof(CharacterSelectController).GetField("skillStripAllocator",BindingFlags.Instance|BindingFlags.NonPublic);
	static readonly FieldInfo fillersField=typeof(CharacterSelectController).GetField("skillStripFillerAllocator",BindingFlags.Instance|BindingFlags.NonPublic);

	RectTransform viewport;
	RectTransform content;
	ScrollRect scroll;
	VerticalLayoutGroup nativeLayout;
	ContentSizeFitter nativeFitter;
	readonly List<LobbyRowLayout> rowLayouts=new();
	bool layoutEnabled;
	bool fitterEnabled;
	bool skillRows;
	/// <summary>
	/// Width last passed to Arrange; it starts at -1 so the first LateUpdate with a usable viewport
	/// always arranges.
	/// </summary>
	float measuredWidth=-1f;
	/// <summary>
	/// Set when rows move, the panel is enabled or its rect resizes; it forces the next LateUpdate
	/// to re-arrange, and while it is set Update does no auto-scrolling.
	/// </summary>
	bool dirty;
	bool initialized;

	void Awake() {
		EnsureInitialized();
	}

	/// <summary>
	/// Runs once per instance. For calls it as well as Awake, so a panel added to an inactive
	/// object, whose Awake has not run, is still built.
	/// </summary>
	void EnsureInitialized() {
		if(initialized)
			return;
		initialized=true;
		active.Add(this);

		nativeLayout=GetComponent<VerticalLayoutGroup>();
		nativeFitter=GetComponent<ContentSizeFitter>();
		// The original enabled flags are kept for Restore, then both components are disabled so
		// they stop laying out the host whose rows now live in the viewport.
		layoutEnabled=nativeLayout&&nativeLayout.enabled;
		fitterEnabled=nativeFitter&&nativeFitter.enabled;
		if(nativeLayout)
			nativeLayout.enabled=false;
		if(nativeFitter)
			nativeFitter.enabled=false;

		viewport=NativeWidgets.Rect(transform,"QoR row viewport");
		NativeWidgets.Stretch(viewport,0f,0f,1f,1f);
		// ignoreLayout keeps the viewport out of any layout on the host; the transparent Image
		// gives the ScrollRect something to receive pointer drag and wheel events on.
		viewport.gameObject.AddComponent<LayoutElement>().ignoreLayout=true;
		viewport.gameObject.AddComponent<Image>().color=Color.clear;
		viewport.gameObject.AddComponent<RectMask2D>();

		// Content is top-anchored and stretched horizontally, so the fitter sets its height while
		// its width follows the viewport.
		content=NativeWidgets.Rect(viewport,"QoR native rows");
		content.anchorMin=new(0f,1f);
		content.anchorMax=Vector2.one;
		content.pivot=new(0.5f,1f);
		content.sizeDelta=Vector2.zero;
		content.anchoredPosition=Vector2.zero;
		VerticalLayoutGroup layout=content.gameObject.AddComponent<VerticalLayoutGroup>();
		if(nativeLayout) {
			layout.padding=new(
				nativeLayout.padding.left,
				nativeLayout.padding.right,
				nativeLayout.padding.top,
				nativeLayout.padding.bottom);
			layout.spacing=nativeLayout.spacing;
			layout.childAlignment=nativeLayout.childAlignment;
		}
		// Height is controlled but not force-expanded, so each row's preferred height, set by
		// LobbyRowLayout.Size, decides how tall it is.
		layout.childControlWidth=true;
		layout.childControlHeight=true;
		layout.childForceExpandHeight=false;
		layout.childForceExpandWidth=true;
		ContentSizeFitter fitter=content.gameObject.AddComponent<ContentSizeFitter>();
		fitter.verticalFit=ContentSizeFitter.FitMode.PreferredSize;

		scroll=viewport.gameObject.AddComponent<ScrollRect>();
		scroll.viewport=viewport;
		scroll.content=content;
		scroll.horizontal=false;
		scroll.vertical=true;
		scroll.movementType=ScrollRect.MovementType.Clamped;
		scroll.scrollSensitivity=60f;
		NativeWidgets.Scrollbar(scroll,false,8f);
	}

	/// <summary>
	/// Returns the panel on root, creating one if needed; a root that already has a ScrollRect but
	/// no panel is left alone and yields null.
	/// </summary>
	static LoadoutScrollPanel For(RectTransform root) {
		if(!root)
			return null;
		LoadoutScrollPanel panel=root.GetComponent<LoadoutScrollPanel>();
		if(!panel&&root.GetComponent<ScrollRect>())
			return null;
		if(!panel)
			panel=root.gameObject.AddComponent<LoadoutScrollPanel>();
		panel.EnsureInitialized();
		return panel;
	}

	/// <summary>
	/// worldPositionStays false keeps the row's local layout values; the sibling index fixes the
	/// order the content layout group uses.
	/// </summary>
	void Move(RectTransform row,int index) {
		if(!row||!content)
			return;
		if(row.parent!=content)
			row.SetParent(content,false);
		row.SetSiblingIndex(index);
	}

	/// <summary>
	/// Moves each row of the controller's private rows list into content in list order and gives it
	/// a tracked LobbyChoiceRow. Dead layouts are pruned first; an entry whose transform cannot be
	/// read still uses up an index.
	/// </summary>
	internal static void Refresh(LoadoutPanelController owner) {
		if(!owner||rowsField==null)
			return;
		LoadoutScrollPanel panel=For(owner.transform as RectTransform);
		if(!panel)
			return;
		panel.rowLayouts.RemoveAll(row=>!row);
		if(rowsField.GetValue(owner) is not System.Collections.IList rows)
			return;
		int index=0;
		foreach(object entry in rows) {
			FieldInfo rowField=entry?.GetType().GetField("rowPanelTransform",BindingFlags.Instance|BindingFlags.NonPublic);
			RectTransform rect=rowField?.GetValue(entry) as RectTransform;
			panel.Move(rect,index++);
			if(rect) {
				LobbyChoiceRow layout=rect.GetComponent<LobbyChoiceRow>();
				if(!layout)
					layout=rect.gameObject.AddComponent<LobbyChoiceRow>();
				if(!panel.rowLayouts.Contains(layout))
					panel.rowLayouts.Add(layout);
			}
		}
		panel.dirty=true;
		LayoutRebuilder.MarkLayoutForRebuild(panel.content);
	}

	/// <summary>Moves lobby skill and filler cards after RoR2 allocates them.</summary>
	internal static void RefreshSkills(CharacterSelectController owner) {
		if(!owner||skillsField==null||fillersField==null)
			return;
		UIElementAllocator<RectTransform> skills=skillsField.GetValue(owner) as UIElementAllocator<RectTransform>;
		UIElementAllocator<RectTransform> fillers=fillersField.GetValue(owner) as UIElementAllocator<RectTransform>;
		if(skills?.elements==null||fillers?.elements==null)
			return;
		LoadoutScrollPanel panel=For(owner.skillStripContainer);
		if(!panel)
			return;
		panel.rowLayouts.RemoveAll(row=>!row);
		// Tells LateUpdate to add a LobbySkillRow to any child that has no layout yet.
		panel.skillRows=true;
		int index=0;
		// Skill cards go first and filler cards after them, so fillers sit below the real skills.
		foreach(RectTransform card in skills.elements)
			panel.Move(card,index++);
		foreach(RectTransform card in fillers.elements)
			panel.Move(card,index++);
		panel.dirty=true;
	}

	void OnEnable() => dirty=true;

	void OnRectTransformDimensionsChange() => dirty=true;

	void LateUpdate() {
		// Waits until the viewport is at least 100 by 80, so rows are never arranged against a
		// rect that has not been sized yet.
		if(!viewport||viewport.rect.width<100f||viewport.rect.height<80f)
			return;
		LobbyContentAlignment.Apply(content,viewport);

		// For example, a 600-wide viewport with 10 left and 10 right padding arranges rows at 580.
		float width=viewport.rect.width
			-content.GetComponent<VerticalLayoutGroup>().padding.horizontal;
		// When not dirty, rows are only re-arranged after the width changes by half a unit or
		// more.
		if(!dirty&&Mathf.Abs(measuredWidth-width)<0.5f)
			return;
		measuredWidth=width;
		dirty=false;
		for(int childIndex=0;childIndex<content.childCount;childIndex++) {
			if(content.GetChild(childIndex) is not RectTransform row
			   ||!row||!row.gameObject.activeSelf)
				continue;
			LobbyRowLayout layout=row.GetComponent<LobbyRowLayout>();
			if(!layout&&skillRows)
				layout=row.gameObject.AddComponent<LobbySkillRow>();
			if(!layout)
				continue;
			if(!rowLayouts.Contains(layout))
				rowLayouts.Add(layout);
			layout.Arrange(width);
		}
		// Rebuilding now gives content its new height in this frame, and alignment is applied
		// again because centering depends on that height.
		LayoutRebuilder.ForceRebuildLayoutImmediate(content);
		LobbyContentAlignment.Apply(content,viewport);
	}

	Vector3 lastPointer;
	GameObject selected;

	/// <summary>
	/// When selection changes without mouse movement, as with keyboard or gamepad, scrolls content
	/// just enough that the selected element fits inside the viewport.
	/// </summary>
	void Update() {
		Vector3 pointer=Input.mousePosition;
		bool moved=(pointer-lastPointer).sqrMagnitude>0.01f;
		lastPointer=pointer;

		GameObject current=EventSystem.current
			?EventSystem.current.currentSelectedGameObject
			:null;
		if(current==selected)
			return;
		selected=current;
		// selected has already been updated, so a focus change skipped here is not retried on
		// later frames.
		if(moved||dirty)
			return;
		RectTransform rect=current?current.transform as RectTransform:null;
		if(!rect||!rect.IsChildOf(content))
			return;

		Bounds bounds=RectTransformUtility.CalculateRelativeRectTransformBounds(viewport,rect);
		Vector2 position=content.anchoredPosition;
		// If the element's top is 30 above the viewport's top, content moves down by 30; a bottom
		// overflow moves it up by the same rule.
		if(bounds.max.y>viewport.rect.yMax)
			position.y-=bounds.max.y-viewport.rect.yMax;
		else if(bounds.min.y<viewport.rect.yMin)
			position.y+=viewport.rect.yMin-bounds.min.y;
		// Limits scrolling to 0 through the overflow: content 900 tall in a 600 viewport allows 0
		// to 300, and shorter content stays at 0.
		position.y=Mathf.Clamp(position.y,0f,Mathf.Max(0f,
			content.rect.height-viewport.rect.height));
		// Stops any leftover scroll velocity so it does not carry content away from the new
		// position.
		scroll.StopMovement();
		content.anchoredPosition=position;
	}

	/// <summary>
	/// Iterates over a copy because each panel's OnDestroy removes it from active.
	/// </summary>
	internal static void RestoreAll() {
		foreach(LoadoutScrollPanel panel in active.ToArray())
			if(panel)
				panel.Restore();
	}

	/// <summary>
	/// Row layouts restore their rows' sizes and text first; the rows then go back under the host
	/// before the native layout returns and the viewport with its content is destroyed.
	/// </summary>
	void Restore() {
		scroll.enabled=false;
		foreach(LobbyRowLayout layout in rowLayouts)
			if(layout)
				layout.Restore();
		while(content.childCount>0)
			content.GetChild(0).SetParent(transform,false);
		if(nativeLayout)
			nativeLayout.enabled=layoutEnabled;
		if(nativeFitter)
			nativeFitter.enabled=fitterEnabled;
		Destroy(viewport.gameObject);
		Destroy(this);
	}

	void OnDestroy() => active.Remove(this);
}
