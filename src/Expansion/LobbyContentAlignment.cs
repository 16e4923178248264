/*
 * Switches content's vertical anchors and pivot between top (1) and middle (0.5). Middle is used
 * only when the plugin's CenterLobbyContents setting is on and content is more than 2 units
 * shorter than the viewport; otherwise top is used, so overflowing content scrolls from its start.
 */
using UnityEngine;

namespace QualityOfRoR2.Expansion;

/// <summary>Centers short native lobby content while overflowing content scrolls from its start.</summary>
internal static class LobbyContentAlignment {
	internal static void Apply(RectTransform content,RectTransform viewport) {
		if(!content||!viewport||viewport.rect.height<=1f)
			return;
		float align=QualityPlugin.Instance&&QualityPlugin.Instance.CenterLobbyContents
			&&content.rect.height<viewport.rect.height-2f
				?0.5f:1f;
		// When already at the target there is no change, so calling this every frame does not
		// reset the scroll.
		if(Mathf.Abs(content.pivot.y-align)<0.01f
		   &&Mathf.Abs(content.anchorMin.y-align)<0.01f
		   &&Mathf.Abs(content.anchorMax.y-align)<0.01f)
			return;
		Vector2 anchor=content.anchorMin;
		Vector2 max=content.anchorMax;
		Vector2 pivot=content.pivot;
		anchor.y=max.y=pivot.y=align;
		content.anchorMin=anchor;
		content.anchorMax=max;
		content.pivot=pivot;
		// A switch resets y to 0, which drops any scroll offset.
		Vector2 position=content.anchoredPosition;
		position.y=0f;
		content.anchoredPosition=position;
	}
}
