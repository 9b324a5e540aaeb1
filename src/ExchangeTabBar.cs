/*
 * Replaces Valheim's native Craft and Upgrade buttons with a bar of up to three cloned tab buttons
 * laid over the area those buttons cover. The constructor builds the hidden bar and its clones.
 * Each time Show runs, it measures the native buttons, sizes the bar to their combined bounds,
 * splits it into equal slots and hides the natives through CanvasGroups. Hide and Destroy undo
 * that work. Each tab reports its choice through the select callback as null for Upgrade, true for
 * Promote or false for Convert.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ForgeOfPotentialRepair
{
	// Valheim's Upgrade and Craft buttons occupy the same horizontal slots.
	// Those native buttons provide the visual contract; the two custom buttons
	// receive their own slots rather than being overlaid on those controls.
	internal sealed class ExchangeTabBar
	{
		private readonly Button nativeCraft;
		private readonly Button nativeUpgrade;
		private readonly RectTransform parent;
		private readonly RectTransform bar;
		private readonly Button upgrade;
		private readonly Button promote;
		private readonly Button convert;
		private readonly CanvasGroup craftVisibility;
		private readonly CanvasGroup upgradeVisibility;
		/// <summary>
		/// Reused buffer for GetWorldCorners, which fills exactly four corners.
		/// </summary>
		private readonly Vector3[] corners = new Vector3[4];

		internal ExchangeTabBar(Button craft, Button refine, RectTransform parent, Action<bool?> select)
		{
			nativeCraft = craft;
			nativeUpgrade = refine;
			this.parent = parent;

			GameObject chrome = new GameObject(
				"Forge Exchange Tabs",
				typeof(RectTransform),
				typeof(LayoutElement));
			// Created inactive so the bar stays hidden until the first Show.
			chrome.SetActive(false);
			bar = (RectTransform)chrome.transform;
			bar.SetParent(parent, false);

			LayoutElement chromeLayout = chrome.GetComponent<LayoutElement>();
			// Ignoring layout keeps a layout group on the parent from moving or resizing the bar
			// that Show positions by hand.
			chromeLayout.ignoreLayout = true;

			// The Upgrade tab clones the refine button and the other two tabs clone the craft
			// button, so each tab inherits its source's look.
			upgrade = CreateButton(refine, "Forge Upgrade Tab", () => select(null));
			promote = CreateButton(craft, "Forge Promote Tab", () => select(true));
			convert = CreateButton(craft, "Forge Convert Tab", () => select(false));
			// The native buttons are hidden through these groups rather than deactivated.
			craftVisibility = craft.gameObject.AddComponent<CanvasGroup>();
			upgradeVisibility = refine.gameObject.AddComponent<CanvasGroup>();
		}

		private Button CreateButton(Button source, string objectName, Action click)
		{
			Button button = UnityEngine.Object.Instantiate(source, bar, false);
			button.gameObject.name = objectName;
			// A fresh event drops the listeners copied from the source button, so a tab click runs
			// only its own select callback.
			button.onClick = new Button.ButtonClickedEvent();
			button.onClick.AddListener(() => click());
			return button;
		}


		internal bool Matches(Button craft, Button refine)
		{
			// Unity's object check on bar fails once the bar has been destroyed, so a destroyed
			// bar never reports a match.
			return nativeCraft == craft && nativeUpgrade == refine && bar;
		}

		internal void Show(bool showPromotion, bool showConversion, bool? selected)
		{
			// Bounds of both native buttons in the parent's local space, accumulated from their
			// world corners.
			Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
			Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
			IncludeRect(nativeCraft.transform as RectTransform, ref min, ref max);
			IncludeRect(nativeUpgrade.transform as RectTransform, ref min, ref max);

			bar.anchorMin = Vector2.zero;
			bar.anchorMax = Vector2.zero;
			bar.pivot = Vector2.zero;
			// With anchors and pivot at the parent's bottom-left, the offset from the rect minimum
			// positions the bar. Example: rect min (-200, -50) and button bounds from (-100, -40)
			// to (100, -10) give position (100, 10) and size (200, 30).
			bar.anchoredPosition = min - parent.rect.min;
			bar.sizeDelta = max - min;

			// Upgrade always takes slot 0; Convert moves to slot 1 when Promote is hidden.
			int visibleCount = 1 + (showPromotion ? 1 : 0) + (showConversion ? 1 : 0);
			TMP_Text refineLabel = nativeUpgrade.GetComponentInChildren<TMP_Text>(true);
			Place(upgrade, refineLabel ? refineLabel.text : "Upgrade", 0, visibleCount, !selected.HasValue);
			if (showPromotion) Place(promote, "Promote", 1, visibleCount, selected == true);
			if (showConversion) Place(convert, "Convert", showPromotion ? 2 : 1, visibleCount, selected == false);

			promote.gameObject.SetActive(showPromotion);
			convert.gameObject.SetActive(showConversion);
			SetNativeVisibility(craftVisibility, false);
			SetNativeVisibility(upgradeVisibility, false);
			bar.gameObject.SetActive(true);
		}

		private void IncludeRect(RectTransform button, ref Vector2 min, ref Vector2 max)
		{
			button.GetWorldCorners(corners);
			foreach (Vector3 world in corners)
			{
				Vector2 local = parent.InverseTransformPoint(world);
				min = Vector2.Min(min, local);
				max = Vector2.Max(max, local);
			}
		}

		private static void Place(
			Button button,
			string label,
			int index,
			int count,
			bool selected)
		{
			RectTransform transform = (RectTransform)button.transform;
			// Example: index 1 of 3 anchors from one third to two thirds of the bar's width at
			// full height, then insets by 2 units on each side.
			transform.anchorMin = new Vector2(index / (float)count, 0f);
			transform.anchorMax = new Vector2((index + 1) / (float)count, 1f);
			transform.offsetMin = new Vector2(2f, 0f);
			transform.offsetMax = new Vector2(-2f, 0f);
			TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
			if (text)
			{
				// Reuse the copied button's own text component for the label.
				text.text = label;
			}
			// The selected tab is made non-interactable, so it reads as the current tab and cannot
			// be clicked again.
			button.interactable = !selected;
		}

		internal void Hide()
		{
			// Unity's null check skips a bar that has already been destroyed.
			if (bar)
			{
				bar.gameObject.SetActive(false);
			}
			SetNativeVisibility(craftVisibility, true);
			SetNativeVisibility(upgradeVisibility, true);
		}

		private static void SetNativeVisibility(CanvasGroup group, bool visible)
		{
			if (!group)
			{
				return;
			}
			group.alpha = visible ? 1f : 0f;
			group.blocksRaycasts = visible;
			group.interactable = visible;
		}

		internal void Destroy()
		{
			// Hide runs first so the native buttons are visible again before their CanvasGroups
			// are removed.
			Hide();
			if (bar)
			{
				// Destroying the bar also removes the cloned tabs, because they are its children.
				UnityEngine.Object.Destroy(bar.gameObject);
			}
			if (craftVisibility) UnityEngine.Object.Destroy(craftVisibility);
			if (upgradeVisibility) UnityEngine.Object.Destroy(upgradeVisibility);
		}
	}
}
