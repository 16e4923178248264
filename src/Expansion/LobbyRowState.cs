/*
 * Records the original values of native row components the first time each one is touched, and
 * lets callers change them afterward; Restore writes the recorded values back. Each object is
 * recorded only once, so repeated Arrange calls keep the true originals. LayoutElements added here
 * are destroyed instead of reset. Canvas draw-order overrides under a row are switched off so its
 * graphics clip with the row.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfRoR2.Expansion;

/// <summary>Temporarily changes persistent native row components without replacing them.</summary>
internal sealed class LobbyRowState {
	sealed class RectState {
		internal RectTransform Rect;
		internal Vector2 Min,Max,Pivot,Size,Position;
	}

	sealed class TextState {
		internal TextMeshProUGUI Text;
		internal float Size;
		internal bool Auto,Wrap;
		internal TextAlignmentOptions Align;
	}

	sealed class ElementState {
		internal LayoutElement Element;
		/// <summary>
		/// Owned means this class added the element, so Restore destroys it.
		/// </summary>
		internal bool Owned,Enabled,Ignore;
		internal float MinW,MinH,PrefW,PrefH,FlexW,FlexH;
	}

	sealed class CanvasState {
		internal RefreshCanvasDrawOrder Order;
		internal Canvas Canvas;
		internal bool Enabled,Override;
		internal int Sorting;
	}

	readonly List<RectState> rects=new();
	readonly List<TextState> texts=new();
	readonly List<ElementState> elements=new();
	/// <summary>
	/// Maps each behaviour to the enabled flag it had when first disabled.
	/// </summary>
	readonly Dictionary<Behaviour,bool> disabled=new();
	readonly List<CanvasState> canvases=new();

	/// <summary>
	/// Only takes a snapshot; the rect is not changed.
	/// </summary>
	internal void Rect(RectTransform r) {
		if(!r||rects.Exists(s=>s.Rect==r))
			return;
		rects.Add(new(){Rect=r,Min=r.anchorMin,Max=r.anchorMax,
			Pivot=r.pivot,Size=r.sizeDelta,Position=r.anchoredPosition});
	}

	/// <summary>
	/// After recording, forces a fixed size, wrapping and top-left alignment so preferred-height
	/// measurements are predictable; the text's rect is recorded too because callers reposition it.
	/// </summary>
	internal void Text(TextMeshProUGUI t,float size) {
		if(!t)
			return;
		if(!texts.Exists(s=>s.Text==t))
			texts.Add(new(){Text=t,Size=t.fontSize,Auto=t.enableAutoSizing,
				Wrap=t.enableWordWrapping,Align=t.alignment});
		t.enableAutoSizing=false;
		t.fontSize=size;
		t.enableWordWrapping=true;
		t.alignment=TextAlignmentOptions.TopLeft;
		Rect(t.rectTransform);
	}

	/// <summary>
	/// Looks up a tracked element by transform; otherwise reuses the existing LayoutElement or adds
	/// one, recording its values before the caller edits them.
	/// </summary>
	internal LayoutElement Element(RectTransform r) {
		ElementState existing=elements.Find(s=>s.Element
			&&s.Element.transform==r);
		if(existing!=null)
			return existing.Element;
		LayoutElement element=r.GetComponent<LayoutElement>();
		bool owned=!element;
		if(!element)
			element=r.gameObject.AddComponent<LayoutElement>();
		elements.Add(new ElementState(){Element=element,Owned=owned,
			Enabled=element.enabled,Ignore=element.ignoreLayout,
			MinW=element.minWidth,MinH=element.minHeight,PrefW=element.preferredWidth,
			PrefH=element.preferredHeight,FlexW=element.flexibleWidth,
			FlexH=element.flexibleHeight});
		return element;
	}

	internal void Disable(Behaviour behaviour) {
		if(!behaviour)
			return;
		if(!disabled.ContainsKey(behaviour))
			disabled[behaviour]=behaviour.enabled;
		behaviour.enabled=false;
	}

	/// <summary>
	/// Turns off every RefreshCanvasDrawOrder under root, including inactive ones, and clears
	/// override sorting on its canvas; RecalculateClipping makes each graphic below re-find its
	/// clipping parent.
	/// </summary>
	internal void Mask(Transform root) {
		foreach(RefreshCanvasDrawOrder order in root.GetComponentsInChildren<RefreshCanvasDrawOrder>(true)) {
			if(canvases.Exists(s=>s.Order==order))
				continue;
			Canvas canvas=order.canvas?order.canvas:order.GetComponent<Canvas>();
			if(!canvas)
				continue;
			canvases.Add(new(){Order=order,Canvas=canvas,
				Enabled=order.enabled,Override=canvas.overrideSorting,
				Sorting=canvas.sortingOrder});
			order.enabled=false;
			canvas.overrideSorting=false;
			foreach(MaskableGraphic g in order.GetComponentsInChildren<MaskableGraphic>(true))
				g.RecalculateClipping();
		}
	}

	/// <summary>
	/// Entries stay in their lists, so a second call would write the same originals again.
	/// </summary>
	internal void Restore() {
		foreach(RectState s in rects)
			if(s.Rect) {
				s.Rect.anchorMin=s.Min;
				s.Rect.anchorMax=s.Max;
				s.Rect.pivot=s.Pivot;
				s.Rect.sizeDelta=s.Size;
				s.Rect.anchoredPosition=s.Position;
			}
		foreach(TextState s in texts)
			if(s.Text) {
				s.Text.fontSize=s.Size;
				s.Text.enableAutoSizing=s.Auto;
				s.Text.enableWordWrapping=s.Wrap;
				s.Text.alignment=s.Align;
			}
		foreach(ElementState s in elements) {
			if(!s.Element)
				continue;
			if(s.Owned) {
				Object.Destroy(s.Element);
				continue;
			}
			s.Element.enabled=s.Enabled;
			s.Element.ignoreLayout=s.Ignore;
			s.Element.minWidth=s.MinW;
			s.Element.minHeight=s.MinH;
			s.Element.preferredWidth=s.PrefW;
			s.Element.preferredHeight=s.PrefH;
			s.Element.flexibleWidth=s.FlexW;
			s.Element.flexibleHeight=s.FlexH;
		}
		foreach(var entry in disabled)
			if(entry.Key)
				entry.Key.enabled=entry.Value;
		foreach(CanvasState s in canvases)
			if(s.Canvas) {
				s.Canvas.overrideSorting=s.Override;
				s.Canvas.sortingOrder=s.Sorting;
				if(s.Order)
					s.Order.enabled=s.Enabled;
			}
	}
}
