using System.Collections.Generic;
using LitMotion;
using LitMotion.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ALLATRO.Game
{
	/// <summary>
	/// Recycling scroll helper: only a screenful of rows exist, scrolled rows are
	/// reused with fresh data.
	/// </summary>
	public sealed class UiLoopRows : LoopScrollPrefabSource, LoopScrollDataSource
	{
		/// <summary>Columns per row.</summary>
		public int Columns { get; private set; } = 1;

		/// <summary>Width of one cell; cells in a row sit SlotWidth + Gap apart.</summary>
		public float SlotWidth { get; private set; } = 100f;

		/// <summary>Height of a whole row, see SlotWidth.</summary>
		public float SlotHeight { get; private set; } = 100f;

		/// <summary>End-of-list line height. The row's LayoutElement reserves this height while it shows, so content sizes to match.</summary>
		public float EndHeight = 64f;

		/// <summary>The end-of-list line: a row of no item indices, placed after the rows.</summary>
		public EndLine End { get; private set; }

		public enum EndLine { None, Loading, NoMore }

		public bool Valid => _scroll != null && _rowTemplate != null;

		public float Gap { get; private set; }

		/// <summary>Number of items; the end line adds one row below them.</summary>
		public int Items { get; private set; }

		private readonly LoopScrollRect _scroll;
		private readonly RectTransform _content;
		private readonly GameObject _rowTemplate;
		private readonly Transform _pool;
		private readonly Stack<Transform> _free = new Stack<Transform>();
		private readonly Dictionary<Transform, Row> _rows = new Dictionary<Transform, Row>();

		/// <summary>Fires per slot as it binds: (slot, item index).</summary>
		public System.Action<RectTransform, int> Fill;

		/// <summary>Fires once per slot as it is created: (slot, binder). binder() returns the slot's current item index, or -1.</summary>
		public System.Action<RectTransform, System.Func<int>> Made;

		public System.Action NearEnd;
		private bool _pending;
		private bool _pendingFromTop;

		/// <summary>Text for the end line.</summary>
		public System.Func<EndLine, string> EndText;

		/// <summary>
		/// Takes the "Row" child of the scroll content as the row template, moves it
		/// into a hidden pool and registers as the scroll's prefab and data source.
		/// A row's "Slot" child is its first cell; further cells are clones of it.
		/// </summary>
		public UiLoopRows(LoopScrollRect scroll, float endHeight = 64f)
		{
			_scroll = scroll;
			EndHeight = endHeight;
			// With no scroll, Valid stays false, and Set and Layout only record their values.
			if (scroll == null) return;
			_content = scroll.content;
			Transform tpl = _content != null ? _content.Find("Row") : null;
			if (tpl == null)
			{
				Debug.LogWarning("[G2] " + scroll.name + ": no Row template under its content");
				return;
			}
			_rowTemplate = tpl.gameObject;
			_rowTemplate.SetActive(false);
			// The pool object is inactive. The template and returned rows parked under it neither
			// show nor take part in the content's layout.
			GameObject pool = new GameObject("Pool", typeof(RectTransform));
			pool.SetActive(false);
			_pool = pool.transform;
			_pool.SetParent(scroll.transform, false);
			_rowTemplate.transform.SetParent(_pool, false);
			scroll.prefabSource = this;
			scroll.dataSource = this;
			// An empty list must not show the template; Set() calls this again.
			scroll.totalCount = 0;
		}

		/// <summary>
		/// Whole rows rounded up, plus one end-line row only when there are items. Worked example:
		/// 7 items, 3 columns, Loading gives 3 + 1 = 4 rows.
		/// </summary>
		private int Rows => (Items + Columns - 1) / Columns + (End != EndLine.None && Items > 0 ? 1 : 0);

		/// <param name="fromTop">
		/// Refill from the first row instead of refreshing the shown rows in place.
		/// </param>
		public void Set(int items, EndLine end, bool fromTop)
		{
			Items = Mathf.Max(0, items);
			End = end;
			if (!Valid) return;
			_scroll.totalCount = Rows;
			if (!_scroll.isActiveAndEnabled)
			{
				_pending = true;
				// OR-ed in, so a fromTop request left pending is not lost to a later in-place Set
				// before Tick.
				_pendingFromTop |= fromTop;
				return;
			}
			if (fromTop) _scroll.RefillCells(0);
			else _scroll.RefreshCells();
		}

		/// <summary>
		/// A screen's columns and slot footprint, once its rect is known.
		/// SlotHeight drives row positions themselves.
		/// </summary>
		public void Layout(int columns, float slotWidth, float slotHeight, float gap)
		{
			columns = Mathf.Max(1, columns);
			if (columns == Columns && Mathf.Approximately(slotWidth, SlotWidth) && Mathf.Approximately(slotHeight, SlotHeight) && Mathf.Approximately(gap, Gap))
				return;
			// Only a new column count or row height moves rows. A new width or gap just re-places
			// the slots inside the rows already shown.
			bool rows = columns != Columns || !Mathf.Approximately(slotHeight, SlotHeight);
			// Read before Columns changes, because it multiplies by the old count. Worked example:
			// top row 4 at 3 columns is item 12; at 4 columns the refill starts at row 3.
			int first = FirstItem();
			Columns = columns;
			SlotWidth = slotWidth;
			SlotHeight = slotHeight;
			Gap = gap;
			if (!Valid) return;
			_scroll.totalCount = Rows;
			if (!_scroll.isActiveAndEnabled)
			{
				_pending = true;
				// Deferred like Set: Tick later does an in-place RefreshCells, since
				// _pendingFromTop is not set here.
				return;
			}
			if (rows) _scroll.RefillCells(first / Columns);
			else foreach (Row row in _rows.Values)
					if (row.Index >= 0 && row.Rect.gameObject.activeSelf) Place(row);
		}

		/// <summary>Applies a pending Set once the scroll rect is actually displayed again.</summary>
		public void Tick()
		{
			if (!_pending || !Valid || !_scroll.isActiveAndEnabled) return;
			_pending = false;
			bool fromTop = _pendingFromTop;
			_pendingFromTop = false;
			if (fromTop) _scroll.RefillCells(0);
			else _scroll.RefreshCells();
		}

		/// <summary>
		/// Index of the first item in the topmost shown row. Used to keep your place
		/// across a column count change by refilling from this item.
		/// </summary>
		private int FirstItem()
		{
			if (!Valid || _content == null) return 0;
			int top = int.MaxValue;
			foreach (Transform child in _content)
			{
				Row row;
				if (!_rows.TryGetValue(child, out row) || row.Index < 0) continue;
				top = Mathf.Min(top, row.Index);
			}
			// No bound row yet gives item 0.
			return top == int.MaxValue ? 0 : top * Columns;
		}

		/// <summary>
		/// Every shown item index together with its CURRENT slot, for screens that
		/// handle their own clicks. Pooled rows are rebound as they scroll, so such
		/// screens iterate this instead of binding per item.
		/// </summary>
		public System.Collections.Generic.IEnumerable<(RectTransform slot, int item)> Shown()
		{
			// Lazy: the content is walked when the caller iterates, not when Shown is called.
			if (_content == null) yield break;
			foreach (Transform child in _content)
			{
				Row row;
				if (!_rows.TryGetValue(child, out row) || !child.gameObject.activeSelf) continue;
				// Skips slots that are unbound (-1) or hidden, such as the end line's slots.
				for (int c = 0; c < row.Slots.Count; c++)
					if (row.Items[c] >= 0 && row.Slots[c].gameObject.activeSelf) yield return (row.Slots[c], row.Items[c]);
			}
		}

		/// <summary>
		/// Rebinds shown rows in place, for state changes where the data changed
		/// and the geometry did not.
		/// </summary>
		public void Refresh()
		{
			foreach (Row row in _rows.Values)
			{
				if (row.Index >= 0 && row.Rect.gameObject.activeSelf) ProvideRow(row, row.Index);
			}
		}

		public GameObject GetObject(int index)
		{
			// A pooled row keeps its Row record, found by transform, so its slots, including
			// clones, are reused.
			if (_free.Count > 0)
			{
				Component pooled = _free.Pop();
				pooled.gameObject.SetActive(true);
				return pooled.gameObject;
			}
			GameObject go = Object.Instantiate(_rowTemplate, _pool, false);
			go.name = "Row";
			go.SetActive(true);
			Row row = new Row();
			row.Rect = (RectTransform)go.transform;
			row.Layout = go.GetComponent<LayoutElement>();
			// Added when the template has none, so SetHeight always has something to size.
			if (row.Layout == null) row.Layout = go.AddComponent<LayoutElement>();
			RectTransform slot = go.transform.Find("Slot") as RectTransform;
			if (slot != null) AddSlot(row, slot);
			Transform end = go.transform.Find("End");
			if (end != null)
			{
				row.End = end.gameObject;
				row.EndText = end.GetComponent<TMP_Text>() ?? end.GetComponentInChildren<TMP_Text>(true);
			}
			_rows[go.transform] = row;
			return go;
		}

		public void ReturnObject(Transform trans)
		{
			Row row;
			// Index -1 marks the row unbound, so Refresh, Layout and FirstItem pass over it while
			// it sits in the pool.
			if (_rows.TryGetValue(trans, out row)) row.Index = -1;
			trans.gameObject.SetActive(false);
			trans.SetParent(_pool, false);
			_free.Push(trans);
		}

		public void ProvideData(Transform transform, int idx)
		{
			Row row;
			if (!_rows.TryGetValue(transform, out row)) return;
			ProvideRow(row, idx);
		}

		private void AddSlot(Row row, RectTransform slot)
		{
			// Top-left anchors and pivot make anchoredPosition the offset from the row's top-left,
			// which is what Place writes.
			slot.anchorMin = slot.anchorMax = slot.pivot = new Vector2(0f, 1f);
			int slotIndex = row.Slots.Count;
			row.Slots.Add(slot);
			row.Items.Add(-1);
			// The binder reads the slot's current item each time it is called, so it follows the
			// row as it is rebound.
			Made?.Invoke(slot, () => slotIndex < row.Items.Count ? row.Items[slotIndex] : -1);
		}

		private void ProvideRow(Row r, int idx)
		{
			r.Index = idx;
			int first = idx * Columns;
			// A row whose first item is past the last item is the end line.
			bool line = first >= Items;
			if (r.End != null) r.End.SetActive(line);
			if (line)
			{
				if (r.EndText != null && EndText != null) r.EndText.text = EndText(End);
				for (int c = 0; c < r.Slots.Count; c++)
				{
					r.Items[c] = -1;
					r.Slots[c].gameObject.SetActive(false);
				}
				SetHeight(r, EndHeight);
				// NearEnd fires every time the end line is bound while Loading, and also from the
				// last item row. It can fire more than once per load.
				if (End == EndLine.Loading) NearEnd?.Invoke();
				return;
			}
			// A row made for fewer columns gets the missing slots as clones of slot 0.
			while (r.Slots.Count < Columns && r.Slots.Count > 0)
			{
				GameObject dup = Object.Instantiate(r.Slots[0].gameObject, r.Rect, false);
				dup.name = "Slot";
				AddSlot(r, (RectTransform)dup.transform);
			}
			Place(r);
			for (int c = 0; c < r.Slots.Count; c++)
			{
				int item = first + c;
				// Slots past Columns, left over from a wider layout, are hidden and unbound, never
				// removed.
				bool filled = c < Columns && item < Items;
				r.Items[c] = filled ? item : -1;
				if (r.Slots[c].gameObject.activeSelf != filled) r.Slots[c].gameObject.SetActive(filled);
				if (filled) Fill?.Invoke(r.Slots[c], item);
			}
			SetHeight(r, SlotHeight);
			// Worked example: 10 items, 3 columns. Row 3 (items 9 to 11) has first + 3 = 12 >= 10,
			// so it asks for more.
			if (End == EndLine.Loading && first + Columns >= Items) NearEnd?.Invoke();
		}

		/// <summary>
		/// Sizes and places a row's slots, whether the layout changed or not: this runs
		/// again from ProvideData every time a pooled row is rebound, so a row scrolled
		/// off and back cannot keep whatever footprint its object was made with.
		/// </summary>
		private void Place(Row r)
		{
			for (int c = 0; c < r.Slots.Count; c++)
			{
				RectTransform slot = r.Slots[c];
				// Worked example: SlotWidth 100, Gap 10. Slot 2 sits at x = 220.
				Vector2 pos = new Vector2(c * (SlotWidth + Gap), 0f);
				Vector2 size = new Vector2(SlotWidth, SlotHeight);
				if (slot.anchoredPosition != pos) slot.anchoredPosition = pos;
				if (slot.sizeDelta != size) slot.sizeDelta = size;
			}
		}

		private static void SetHeight(Row r, float h)
		{
			if (r.Layout == null) return;
			if (!Mathf.Approximately(r.Layout.preferredHeight, h))
			{
				// minHeight moves with preferredHeight, so the layout cannot squeeze the row below
				// it.
				r.Layout.preferredHeight = h;
				r.Layout.minHeight = h;
			}
		}

		private sealed class Row
		{
			public RectTransform Rect;
			public LayoutElement Layout;
			public GameObject End;
			public TMP_Text EndText;
			public readonly List<RectTransform> Slots = new List<RectTransform>();
			public readonly List<int> Items = new List<int>();
			public int Index = -1;
		}
	}

	/// <summary>
	/// Shared UI motion. One clock for everything so animations survive game
	/// pause (timeScale 0), one duration language so every screen feels the same.
	/// </summary>
	public static class UiMotion
	{
		/// <summary>Menu and popup appears: scale + alpha.</summary>
		public const float PopIn = 0.20f;
		public const float PopFrom = 0.92f;

		/// <summary>Menu and popup leaves.</summary>
		public const float PopOutTo = 0.96f, PopOut = 0.12f;
		public const float FadeIn = 0.15f;
		public const float PageIn = 0.16f;
		public const float SimpleFade = 0.08f;

		/// <summary>
		/// Tap-down/up squeeze and the reward punch. Controls at least BigPress wide
		/// and tall squeeze to BigPressScale instead of PressScale.
		/// </summary>
		public const float PressScale = 0.94f, BigPressScale = 0.97f, BigPress = 200f;
		public const float PressDown = 0.06f, PressUp = 0.22f;
		public const float PunchScale = 1.15f, PunchTime = 0.22f;

		/// <summary>A page arriving slides in from PageSlide units to the right and fades in from PageFrom.</summary>
		public const float PageSlide = 28f, PageFrom = 0.3f;

		/// <summary>Number tick-up duration (coins, rewards).</summary>
		public const float Roll = 0.45f;

		public static bool Simple => GameSettings.SimpleEffects;

		/// <summary>
		/// Independent of Time.timeScale, so screens keep animating while the game
		/// is paused.
		/// </summary>
		public static IMotionScheduler Clock => MotionScheduler.UpdateIgnoreTimeScale;

		/// <summary>Fade out, shrink a little, then destroy root.</summary>
		public static void Dismiss(GameObject root, Transform box = null)
		{
			if (root == null) return;
			// An inactive root would show no fade, so it goes at once, as it does with simple
			// effects.
			if (Simple || !root.activeInHierarchy)
			{
				Object.Destroy(root);
				return;
			}
			CanvasGroup group = root.GetComponent<CanvasGroup>();
			if (group == null) group = root.AddComponent<CanvasGroup>();
			// Input stops at once, not when the fade ends.
			group.blocksRaycasts = false;
			group.interactable = false;
			LMotion.Create(group.alpha, 0f, PopOut)
				.WithEase(Ease.InQuad)
				.WithScheduler(Clock)
				.WithOnComplete(() =>
				{
					// The root may have been destroyed by others while the fade ran.
					if (root != null) Object.Destroy(root);
				})
				.Bind(group, (a, g) =>
				{
					if (g != null) g.alpha = a;
				});
			if (box != null)
				LMotion.Create(box.localScale.x, PopOutTo, PopOut)
					.WithEase(Ease.InQuad)
					.WithScheduler(Clock)
					.Bind(box, (s, t) =>
					{
						if (t != null) t.localScale = new Vector3(s, s, 1f);
					});
		}

		/// <summary>Quick pop-and-settle beat, e.g. when a number ticks up.</summary>
		public static void Punch(Transform t, ref MotionHandle handle)
		{
			// Cancels before the null check, so an earlier punch stops even if t is gone. The
			// scale is reset so punches never stack.
			handle.TryCancel();
			if (t == null) return;
			t.localScale = Vector3.one;
			if (Simple) return;
			handle = LMotion.Create(PunchScale, 1f, PunchTime)
				.WithEase(Ease.OutQuad)
				.WithScheduler(Clock)
				.Bind(t, (s, r) =>
				{
					if (r != null) r.localScale = new Vector3(s, s, 1f);
				});
		}
	}

	/// <summary>
	/// Shows a number: the first target shows at once, a new target rolls from
	/// the shown value over UiMotion.Roll, and repeats of the same target hold.
	/// </summary>
	public sealed class NumberRoll
	{
		private bool _started;
		private int _target;
		private float _shown;
		private MotionHandle _motion;

		public int Show(int target)
		{
			if (!_started || target != _target)
			{
				_motion.TryCancel();
				// The first target, or any target with simple effects, shows at once with no roll.
				if (!_started || UiMotion.Simple)
				{
					_shown = target;
				}
				else
				{
					// Count from the CURRENT shown value, so a target that moves
					// mid-roll bends into the new target instead of restarting.
					_motion = LMotion.Create(_shown, target, UiMotion.Roll)
						.WithEase(Ease.OutCubic)
						.WithScheduler(UiMotion.Clock)
						.Bind(this, (v, r) => r._shown = v);
				}
				_started = true;
				_target = target;
			}
			// Worked example: rolling 10 to 20 and read at 14.6, this shows 15.
			return Mathf.RoundToInt(_shown);
		}
	}

	/// <summary>
	/// Entrance and exit animation for overlays (popups, screens). Plays the
	/// entrance whenever the object is enabled and restores the open look when
	/// it is disabled.
	///
	/// Three kinds:
	///   - Pop:  scale .92-&gt;1 + fade 0-&gt;1, for popups.
	///   - Page: fade 0.3-&gt;1, optionally sliding in from the right, never scales;
	///           shows at once inside a host that is itself entering.
	///   - Fade: fade 0-&gt;1.
	///
	/// Leaving (Leave) fades out, shrinks a Pop, and deactivates the object when
	/// done. Pages, overlays with Out=false and simple effects do not animate out;
	/// Leave returns false and the caller hides them itself.
	/// </summary>
	[DisallowMultipleComponent]
	public sealed class UiPop : MonoBehaviour
	{
		public enum Kind { Pop, Fade, Page }

		/// <summary>Which animation this overlay plays.</summary>
		public Kind Mode;
		public bool Out = true;

		/// <summary>On a Page overlay, also slide in from the right.</summary>
		public bool Slide = true;

		/// <summary>What the animation scales; the root's own RectTransform if unset.</summary>
		public RectTransform Target;

		/// <summary>
		/// How many overlays are animating out right now. Reset when play starts.
		/// </summary>
		public static int LeavingCount => _leaving;

		private static int _leaving;

		/// <summary>
		/// Runs at each play start, so a count left from an earlier run in the same domain does not
		/// carry over.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStatics() => _leaving = 0;

		/// <summary>Animating out.</summary>
		public bool IsLeaving => _out;
		/// <summary>
		/// Looks at the fade only. A Pop's scale motion may still run after this turns false.
		/// </summary>
		public bool IsEntering => !_out && _fade.IsActive();

		[System.NonSerialized]
		private CanvasGroup _group;

		[System.NonSerialized]
		private System.Action _finish;

		private LitMotion.MotionHandle _fade, _grow, _slide;
		private bool _out;
		private bool _sliding;
		private Vector2 _home;

		private CanvasGroup Group
		{
			get
			{
				if (_group == null)
				{
					_group = GetComponent<CanvasGroup>();
					if (_group == null) _group = gameObject.AddComponent<CanvasGroup>();
				}
				return _group;
			}
		}

		private RectTransform Scaled => Target != null ? Target : (RectTransform)transform;

		private void OnEnable()
		{
			Enter();
		}

		private void OnDisable()
		{
			Stop();
			// Balances the ++ in Leave when the overlay is disabled mid-leave, which includes
			// Finish's own deactivate.
			if (_out)
			{
				_out = false;
				_leaving--;
			}
			CanvasGroup group = Group;
			group.alpha = 1f;
			group.blocksRaycasts = true;
			group.interactable = true;
			// Only a Pop is scaled. Page and Fade scales are left alone.
			if (Mode == Kind.Pop) Scaled.localScale = Vector3.one;
		}

		/// <summary>Plays the entrance, resuming from the current look when it was leaving.</summary>
		public void Enter()
		{
			// Read before Stop and the reset below clear _out.
			bool resumed = _out;
			Stop();
			if (_out)
			{
				_out = false;
				_leaving--;
			}
			CanvasGroup group = Group;
			group.blocksRaycasts = true;
			group.interactable = true;
			// A page inside a host that is entering right now shows at 1: the host
			// owns the screen's arrival.
			if (Mode == Kind.Page && (UiMotion.Simple || AncestorEntering()))
			{
				group.alpha = 1f;
				return;
			}
			// A resumed entrance starts from the alpha the exit had reached.
			float from = resumed ? group.alpha : Mode == Kind.Page ? UiMotion.PageFrom : 0f;
			// The time is scaled by how far is left to fade. Worked examples: Pop from 0 takes
			// 0.20 s; Page from 0.3 takes 0.16 * 0.7 = 0.112 s; resumed from 0.5 takes half.
			float time = UiMotion.Simple ? UiMotion.SimpleFade : Mode == Kind.Pop ? UiMotion.PopIn : Mode == Kind.Page ? UiMotion.PageIn : UiMotion.FadeIn;
			group.alpha = from;
			if (from < 0.99f)
				_fade = LMotion.Create(from, 1f, time * (1f - from))
					.WithEase(Ease.OutQuad)
					.WithScheduler(UiMotion.Clock)
					.BindToAlpha(group);
			else
				group.alpha = 1f;
			// With simple effects only the fade runs.
			if (UiMotion.Simple) return;
			if (Mode == Kind.Pop)
			{
				RectTransform rt = Scaled;
				// A resumed pop grows from the scale the exit had shrunk it to.
				float scaleFrom = resumed ? rt.localScale.x : UiMotion.PopFrom;
				_grow = LMotion.Create(new Vector3(scaleFrom, scaleFrom, 1f), Vector3.one, UiMotion.PopIn)
					.WithEase(Ease.OutBack)
					.WithScheduler(UiMotion.Clock)
					.BindToLocalScale(rt);
			}
			else if (Mode == Kind.Page && Slide)
			{
				// Home is taken here, and Stop puts the page back on it if the slide is cut short.
				_home = ((RectTransform)transform).anchoredPosition;
				_sliding = true;
				_slide = LMotion.Create(UiMotion.PageSlide, 0f, UiMotion.PageIn)
					.WithEase(Ease.OutCubic)
					.WithScheduler(UiMotion.Clock)
					.Bind(this, (x, p) => p.SlideAt(x));
			}
		}

		/// <summary>
		/// Plays the exit and deactivates when done. Returns false when this overlay
		/// does not animate out and the caller must hide it itself.
		/// </summary>
		public bool Leave()
		{
			// False means nothing was started. The caller hides the overlay itself.
			if (!Out || Mode == Kind.Page || UiMotion.Simple || !isActiveAndEnabled) return false;
			// A second Leave lets the running exit carry on.
			if (_out) return true;
			Stop();
			_out = true;
			_leaving++;
			CanvasGroup group = Group;
			group.blocksRaycasts = false;
			group.interactable = false;
			// Created once and reused by every later Leave.
			_finish ??= Finish;
			// Nothing left to animate (already invisible): finish now.
			if (group.alpha <= 0.01f) { Finish(); return true; }
			// The time is scaled by the alpha left. Worked example: from 0.5 it takes 0.12 * 0.5 =
			// 0.06 s.
			_fade = LMotion.Create(group.alpha, 0f, UiMotion.PopOut * group.alpha)
				.WithEase(Ease.InQuad)
				.WithScheduler(UiMotion.Clock)
				.WithOnComplete(_finish)
				.BindToAlpha(group);
			if (Mode == Kind.Pop)
			{
				RectTransform rt = Scaled;
				_grow = LMotion.Create(rt.localScale, new Vector3(UiMotion.PopOutTo, UiMotion.PopOutTo, 1f), UiMotion.PopOut)
					.WithEase(Ease.InQuad)
					.WithScheduler(UiMotion.Clock)
					.BindToLocalScale(rt);
			}
			return true;
		}

		private void Finish()
		{
			// Does nothing if an Enter has since cleared _out or the component has been destroyed.
			if (_out && this != null) gameObject.SetActive(false);
		}

		/// <summary>Places the page x units right of its home; the slide ends at 0.</summary>
		private void SlideAt(float x)
		{
			if (!_sliding) return;
			((RectTransform)transform).anchoredPosition = _home + new Vector2(x, 0f);
			// The slide's last value is its end value 0. After that, Stop no longer snaps the page
			// home.
			if (x == 0f) _sliding = false;
		}

		private void Stop()
		{
			_fade.TryCancel();
			_grow.TryCancel();
			_slide.TryCancel();
			// A slide cut short snaps the page straight to home.
			if (_sliding)
			{
				((RectTransform)transform).anchoredPosition = _home;
				_sliding = false;
			}
		}

		/// <summary>Whether an enclosing UiPop is entering right now.</summary>
		private bool AncestorEntering()
		{
			Transform parent = transform.parent;
			// The search starts at the parent, so this overlay's own UiPop is not its host.
			UiPop host = parent != null ? parent.GetComponentInParent<UiPop>() : null;
			return host != null && host.IsEntering;
		}
	}

	/// <summary>
	/// Tap squeeze on any UI control: shrinks on press, springs back on release,
	/// and snaps back to full size when disabled.
	/// </summary>
	[DisallowMultipleComponent]
	public sealed class UiPress : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
	{
		[System.NonSerialized]
		private Selectable _selectable;
		private MotionHandle _motion;
		private bool _down;

		private void Awake()
		{
			_selectable = GetComponent<Selectable>();
		}

		public void OnPointerDown(PointerEventData e)
		{
			// Only the left button squeezes. Simple effects turn the squeeze off.
			if (e.button != PointerEventData.InputButton.Left || UiMotion.Simple) return;
			if (_selectable != null && !_selectable.IsInteractable()) return;
			_down = true;
			Rect r = ((RectTransform)transform).rect;
			// Sized by the shorter side. Worked examples: a 240x80 button squeezes to 0.94; a
			// 300x250 panel squeezes to 0.97.
			To(Mathf.Min(r.width, r.height) >= UiMotion.BigPress ? UiMotion.BigPressScale : UiMotion.PressScale, UiMotion.PressDown, Ease.OutQuad);
		}

		public void OnPointerUp(PointerEventData e)
		{
			// Only a press that squeezed springs back, so a release after a refused press does
			// nothing.
			if (!_down) return;
			_down = false;
			To(1f, UiMotion.PressUp, Ease.OutBack);
		}

		private void To(float scale, float time, Ease ease)
		{
			_motion.TryCancel();
			Transform t = transform;
			// Starts from the current scale, so a release during the squeeze turns round smoothly.
			_motion = LMotion.Create(t.localScale, new Vector3(scale, scale, 1f), time)
				.WithEase(ease)
				.WithScheduler(UiMotion.Clock)
				.BindToLocalScale(t);
		}

		private void OnDisable()
		{
			// A control disabled mid-press never stays squeezed.
			_motion.TryCancel();
			_down = false;
			transform.localScale = Vector3.one;
		}
	}
}
