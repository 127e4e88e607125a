using System;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakAtlas;

// Reset buttons beneath QUIT GAME: restart route, back to airport, skip next biome.
// Two clicks to confirm — the menu does not pause the game, and the host tears the
// run down for everyone, so a stray click should not.
internal static class PauseMenuUI
{
	private class Entry : MonoBehaviour
	{
		public PauseMenuMainPage Page;
		public UiKit.PButton Restart;
		public UiKit.PButton Airport;
		public UiKit.PButton Skip;
		public TextMeshProUGUI Status;
		public UiKit.PButton Pending;
		public float ArmedAt;

		private void Update()
		{
			// Time.unscaledTime keeps counting even if the game's time scale changes. After four
			// seconds the armed button reverts, because Refresh restores every label and clears
			// Pending.
			if (Pending != null && Time.unscaledTime - ArmedAt > 4f)
				Refresh(Page);
		}
	}

	/// <summary>
	/// These lookups are null when the game has no member by that name, which is why every use goes
	/// through ?.
	/// </summary>
	private static readonly System.Reflection.FieldInfo QuitField = AccessTools.Field(typeof(PauseMenuMainPage), "m_quitButton");
	private static readonly System.Reflection.FieldInfo SettingsField = AccessTools.Field(typeof(PauseMenuMainPage), "m_settingsButton");
	private static readonly System.Reflection.FieldInfo ResumeField = AccessTools.Field(typeof(PauseMenuMainPage), "m_resumeButton");
	private static readonly System.Reflection.MethodInfo ResumeMethod = AccessTools.Method(typeof(PauseMenuMainPage), "OnResumeClicked");

	public static void Inject(PauseMenuMainPage page)
	{
		// The Entry component marks a page as already injected, so repeated calls add no second
		// set of buttons.
		if (page == null || page.GetComponent<Entry>() != null) return;

		Button quit = QuitField?.GetValue(page) as Button;
		// settings → resume → quit: the first one the layout actually has
		Button anchor = (SettingsField?.GetValue(page) as Button)
			?? (ResumeField?.GetValue(page) as Button)
			?? quit;
		if (anchor == null)
		{
			Plugin.Log.LogWarning("Pause menu layout not recognised; reset buttons not added.");
			return;
		}

		// Clone the menu's own buttons: ButtonExtended has base fields we cannot
		// instantiate, and the clones inherit the game's look for free.
		Transform parent = anchor.transform.parent;
		var entry = page.gameObject.AddComponent<Entry>();
		entry.Page = page;
		entry.Restart = MakeButton(anchor, parent, "RESTART ROUTE", () => Confirm(entry, entry.Restart, () => RouteController.Instance.RequestRestart()));
		entry.Airport = MakeButton(anchor, parent, "BACK TO AIRPORT", () => Confirm(entry, entry.Airport, () => RouteController.Instance.RequestAirport()));
		entry.Skip = MakeButton(anchor, parent, "SKIP TO NEXT BIOME", () => Confirm(entry, entry.Skip, () => RouteController.Instance.RequestSkip()));

		// take QUIT's slot in the order above; without QUIT in this panel, append at the end.
		int baseline = quit != null && quit.transform.parent == parent
			? quit.transform.GetSiblingIndex()
			: parent.childCount;
		// Inserting Restart at QUIT's index pushes QUIT down. Each later button then lands just
		// after the previous one, which keeps the three in order ahead of QUIT.
		entry.Restart.Button.transform.SetSiblingIndex(baseline);
		entry.Airport.Button.transform.SetSiblingIndex(baseline + 1);
		entry.Skip.Button.transform.SetSiblingIndex(baseline + 2);

		if (parent.GetComponent<LayoutGroup>() == null)
		{
			var anchorRT = (RectTransform)anchor.transform;
			// With an anchor 56 high, step is 64. A lowest existing button at y -200 puts Restart
			// at -264.
			float step = anchorRT.rect.height + 8f;
			Place((RectTransform)entry.Restart.Button.transform, anchorRT, LowestY(parent) - step);
			float last = LowestY(parent);
			Place((RectTransform)entry.Airport.Button.transform, anchorRT, last - step * 2);
			Place((RectTransform)entry.Skip.Button.transform, anchorRT, last - step * 3);
		}

		// own label for the status line, bottom-left of the panel
		entry.Status = UiKit.Text(page.transform, "", 22f, Color.white, TextAlignmentOptions.BottomLeft, "Atlas_Status");
		var srt = entry.Status.rectTransform;
		srt.anchorMin = new Vector2(0f, 0f);
		srt.anchorMax = new Vector2(0.5f, 0f);
		srt.pivot = new Vector2(0f, 0f);
		srt.anchoredPosition = new Vector2(40f, 30f);
		srt.sizeDelta = new Vector2(0f, 40f);
		if (UiKit.Font != null) entry.Status.font = UiKit.Font;

		Refresh(page);
	}

	private static float LowestY(Transform parent)
	{
		float y = float.MaxValue;
		foreach (RectTransform rt in parent)
		{
			if (!rt.gameObject.activeSelf || rt.name.StartsWith("Atlas_")) continue;
			y = Mathf.Min(y, rt.anchoredPosition.y);
		}
		// An empty or all-inactive panel gives 0 rather than float.MaxValue.
		return y == float.MaxValue ? 0f : y;
	}

	private static void Place(RectTransform rt, RectTransform like, float y)
	{
		rt.anchorMin = like.anchorMin;
		rt.anchorMax = like.anchorMax;
		rt.pivot = like.pivot;
		rt.sizeDelta = like.sizeDelta;
		rt.anchoredPosition = new Vector2(like.anchoredPosition.x, y);
	}

	private static UiKit.PButton MakeButton(Button template, Transform parent, string label, Action onClick)
	{
		var cloned = UiKit.CloneButton(template, parent, label, onClick);
		if (cloned != null) return cloned;

		// Fall back to a hand-built one only if cloning failed.
		var rt = (RectTransform)template.transform;
		// Sizes never go below 300×56, even if the template measures smaller.
		var pb = UiKit.Button(parent, label, Mathf.Max(rt.rect.width, 300f), Mathf.Max(rt.rect.height, 56f), onClick);
		pb.Button.name = "Atlas_" + label;
		return pb;
	}

	public static void Refresh(PauseMenuMainPage page)
	{
		var entry = page != null ? page.GetComponent<Entry>() : null;
		if (entry == null) return;

		bool inRun = RouteController.InRun;
		bool host = RouteController.IsHost;
		entry.Restart.SetActive(inRun);
		entry.Airport.SetActive(inRun);
		entry.Skip.SetActive(inRun && Plugin.ShowSkipButton.Value);

		// "SKIP TO NEXT BIOME" names where you land; mid-climb that is the arrival
		// platform, not the next biome, so never claim a biome here.
		entry.Skip.SetLabel("SKIP TO NEXT BIOME");
		entry.Skip.Button.interactable = host;
		entry.Restart.SetLabel(RouteController.Active ? "RESTART ROUTE" : "RESTART RUN");
		entry.Airport.SetLabel("BACK TO AIRPORT");
		entry.Restart.Button.interactable = host;
		entry.Airport.Button.interactable = host;
		if (!host)
		{
			// This appends to the label set above, giving "RESTART ROUTE (HOST)" or "RESTART RUN
			// (HOST)".
			entry.Restart.SetLabel(entry.Restart.Label.text + " (HOST)");
			entry.Airport.SetLabel("BACK TO AIRPORT (HOST)");
		}
		entry.Status.text = RouteController.StatusLine();
		// Any refresh cancels a pending confirmation.
		entry.Pending = null;
	}

	private static void Confirm(Entry entry, UiKit.PButton button, Action action)
	{
		if (entry.Pending == button && Time.unscaledTime - entry.ArmedAt < 4f)
		{
			entry.Pending = null;
			// the game ignores Escape while the confirmation is open: close the
			// menu too, or it hangs in front of the restart forever.
			try { ResumeMethod?.Invoke(entry.Page, null); } catch {}
			action();
			return;
		}
		// Arming a different button first resets the previously armed one's label.
		if (entry.Pending != null) Refresh(entry.Page);
		entry.Pending = button;
		entry.ArmedAt = Time.unscaledTime;
		button.SetLabel("CLICK AGAIN TO CONFIRM");
	}
}
