/*
 * Builds the style page's controls once, from named scene nodes, in the constructor. It clones a
 * card template for each wall slot (up to 13 in each of five rows) and a pack template for each
 * map pack, and wires every click to the controller's StylePicks. Apply runs with the page's
 * visibility. It steps the page aside for a map create draft, re-reads packs at most once a
 * second, shows one of three levels, refreshes marks and text, anchors the preview and then sizes
 * the wall and pack grid. The layout caches the last measured sizes, so cells are recomputed only
 * when an area changes.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ALLATRO.Sim;

namespace ALLATRO.Game.Dye
{
	/// <summary>
	/// 風格 — the style page: a wall of cards to pick, the map packs that can
	/// dress them, and a preview of the current choice.
	/// Built once from the scene hierarchy — no prefabs. It reads StylePage only;
	/// the owning controller supplies the picks, the create draft and the panel area.
	/// </summary>
	public sealed class StylePageBinder
	{
		private readonly WorkshopController _c;
		private readonly GameObject _page, _l1, _l2, _gallery, _view;
		private readonly GameObject _tools;
		private readonly GridLayoutGroup _packGrid;
		private readonly Button _more, _change, _reset, _done, _use;
		private readonly RectTransform _scrollView, _scrollContent, _wall;
		private readonly TMP_Text _selection, _l2Title;
		private readonly TMP_Text _viewTitle, _viewNote;
		private readonly Image _viewComing;
		/// <summary>
		/// One entry per cloned card; Card holds card.Index and drives both the selection mark and
		/// the floor thumbnail.
		/// </summary>
		readonly System.Collections.Generic.List<CardCell> _cards = new System.Collections.Generic.List<CardCell>();
		/// <summary>
		/// Cleared whenever the page is hidden, so the select hint is offered again on each fresh
		/// showing, within HintQuota's limit.
		/// </summary>
		bool _shownBefore;
		readonly RectTransform _viewRect;
		readonly Transform _packTemplate;
		readonly Button[] _heads = new Button[5];
		readonly GridLayoutGroup[] _rowGrids = new GridLayoutGroup[5];
		readonly LayoutElement[] _rowSizes = new LayoutElement[5];
		readonly System.Collections.Generic.List<UiNodes.FlowGrid> _flows = new System.Collections.Generic.List<UiNodes.FlowGrid>();
		/// <summary>
		/// A value of -1 never equals a measured size, so the first Layout always fits; BuildPacks
		/// sets _packWidth back to -1 to force a pack refit.
		/// </summary>
		float _wallWidth = -1f, _packWidth = -1f, _wallHeight = -1f;

		const string Page = "Panel/Style/";
		const string L1 = "Panel/Style/L1/Scroll/Viewport/Content/";
		/// <summary>
		/// Map already ends with a slash, so Map+"Tools" resolves under L1's Map/Items node.
		/// </summary>
		const string Map = L1 + "Map/Items/";
		const string L2 = "Panel/Style/L2/";
		const string L2Content = "Panel/Style/L2/Scroll/Viewport/Content/";

		const float FaceAspect = 1.41f;
		const float MinPackWidth = 200f;
		const float PackAspect = 0.82f;
		const float CellInset = 2f;
		const float MinStrip = 14f;

		// A card's floor strip stays thin: three face-heights at most.
		const float MaxStripFaces = 3f;
		/// <summary>
		/// Height reserved below the wall when the scroll content's spacer height can't be
		/// measured.
		/// </summary>
		const float BelowWall = 230f;
		const float CardGap = 4f;
		const float WallGap = 6f;
		readonly System.Collections.Generic.List<PackCell> _packs = new System.Collections.Generic.List<PackCell>();
		/// <summary>
		/// Time of the last pack read, on the unscaled clock, so the throttle also works while game
		/// time is paused.
		/// </summary>
		float _packsReadAt;

		public StylePageBinder(UiNodes.Finder f, WorkshopController c)
		{
			_c = c;
			_page = f.Node("Panel/Style")?.gameObject;
			_l1 = f.Node("Panel/Style/L1")?.gameObject;
			_l2 = f.Node("Panel/Style/L2")?.gameObject;
			_gallery = f.Node("Panel/Style/Gallery")?.gameObject;
			StylePage s = c.StylePicks;
			// rr is copied per iteration so each row's head click toggles its own row, not the
			// loop's final value.
			for (int r=0;r<5;r++) { int rr = r;
				string rb = L1+"Map/Items/Wall/Row"+r+"/";
				_heads[r] = f.Button(rb+"Head");
				UiNodes.OnClick(_heads[r], () => c.StylePicks.ToggleRow(rr));
				_rowSizes[r] = f.Get<LayoutElement>(L1+"Map/Items/Wall/Row"+r);
				_rowGrids[r] = f.Get<GridLayoutGroup>(rb+"Cards");
				Transform rt = f.Node(rb+"Cards/Card");
				// Cloning stops at 13 slots or at the first slot where CardAt fails, and is
				// skipped entirely when the row has no card template.
				for (int i=0;i<13 && rt!=null;i++) { ALLATRO.Sim.Card card;
					if (!StylePage.CardAt(r, i, out card)) break;
					int cardIndex = card.Index;
					GameObject clone = Object.Instantiate(rt.gameObject, rt.parent, false);
					clone.name = "Card"+i; clone.SetActive(true);
					var cc = new CardCell{ Card=cardIndex, Button=clone.GetComponent<Button>(),
						Face=clone.transform.Find("Face")?.GetComponent<RawImage>(),
						Floor=clone.transform.Find("Floor")?.GetComponent<RawImage>(),
						Mark=clone.transform.Find("Mark")?.gameObject };
					// The world's cards wear their own looks: these are looks, not icons.
					if (cc.Face!=null) cc.Face.texture = CardLibrary.Face(card);
					UiNodes.OnClick(cc.Button, () => { c.StylePicks.Toggle(cardIndex); });
					_cards.Add(cc); }
				// The template is hidden after cloning, so only the clones show; they sit beside
				// it under the same parent.
				if (rt!=null) rt.gameObject.SetActive(false); }
			_selection = f.Text(L1+"Map/Items/Selection");
			_tools = f.Node(Map+"Tools")?.gameObject;
			_change = f.Button(Map+"Tools/Actions/Change");
			UiNodes.OnClick(_change, () => c.StylePicks.OpenMapPacks());
			_reset = f.Button(Map+"Tools/Actions/Reset");
			UiNodes.OnClick(_reset, () => c.StylePicks.RestoreDefaults());
			// Registers the Actions grid, which Apply then updates on every shown pass.
			Flow(f.Get<GridLayoutGroup>(Map+"Tools/Actions"), 2);
			UiNodes.OnClick(f.Button(Map+"Make"), () => c.OpenCreate(CreateKind.Map));

			_scrollView = f.Rect("Panel/Style/L1/Scroll"); _scrollContent = f.Rect("Panel/Style/L1/Scroll/Viewport/Content");
			_wall = f.Rect(Map+"Wall");
			_l2Title = f.Text(L2+"Header/Title");
			UiNodes.OnClick(f.Button(L2+"Header/Back"), c.GoBack);
			UiNodes.OnClick(f.Button(Page+"Gallery/Header/Back"), c.GoBack);
			_packGrid = f.Get<GridLayoutGroup>(L2Content+"Packs");
			Transform t = f.Node(L2Content+"Packs/Pack");
			_more = f.Button(L2Content+"Browse");
			UiNodes.OnClick(_more, () =>
			{
				// The controller's showcase hook wins when set; otherwise the page switches to its
				// own gallery level.
				if (c.OpenShowcase != null) c.OpenShowcase(ALLATRO.Sim.Transport.WorkKind.MapSkin);
				else c.StylePicks.OpenGallery();
			});
			_packTemplate = t;
			// _packTemplate must be assigned first, because BuildPacks clones from it.
			BuildPacks(s);
			// Starts the throttle clock, so the first Apply doesn't re-read the packs that were
			// just built.
			_packsReadAt = Time.unscaledTime;
			_done = f.Button(Page+"Footer/Done");
			UiNodes.OnClick(_done, c.Done);
			_use = f.Button(Page+"Footer/Use");
			UiNodes.OnClick(_use, () => c.StylePicks.Use());
			_view = f.Node("StyleView")?.gameObject;
			_viewRect = f.Rect("StyleView");
			_viewTitle = f.Text("StyleView/Title");
			_viewNote = f.Text("StyleView/Note");
			_viewComing = f.Image("StyleView/Coming");
		}
		public GameObject PageObject { get { return _page; } }

		static PackCell Cell(Transform template, string name, string id)
		{
			GameObject clone = Object.Instantiate(template.gameObject, template.parent, false);
			clone.name = name; clone.SetActive(true);
			return new PackCell{ Id=id, Button=clone.GetComponent<Button>(),
				Thumb=clone.transform.Find("Thumb")?.GetComponent<RawImage>(),
				Label=clone.transform.Find("Label")?.GetComponent<TMP_Text>() };
		}

		/// <summary>
		/// Destroys the previous clones through their Button objects, then clones one cell per
		/// pack; with no template the loop adds nothing.
		/// </summary>
		void BuildPacks(StylePage s)
		{
			foreach (PackCell old in _packs)
				if (old.Button!=null) Object.Destroy(old.Button.gameObject);
			_packs.Clear();
			foreach (MapStyles.Entry entry in s.Packs)
			{
				if (_packTemplate==null) break;
				string id = entry.Id;
				PackCell cell = Cell(_packTemplate, "Pack_"+id, id);
				SetThumb(cell.Thumb, id, false);
				UiNodes.OnClick(cell.Button, () => _c.StylePicks.Pick(id));
				_packs.Add(cell);
			}
			if (_packTemplate!=null) _packTemplate.gameObject.SetActive(false);
			// Width gate forces a re-fit against the new cells (same height).
			_packWidth = -1f;
		}

		static Texture Thumb(string id) => SkinShots.Thumb(id);

		/// <summary>
		/// The texture is swapped only when it differs, but Fit runs every call so the image
		/// follows size changes.
		/// </summary>
		static void SetThumb(RawImage raw, string id, bool strip)
		{
			if (raw == null) return;
			Texture t = Thumb(id);
			if (raw.texture != t) raw.texture = t;
			SkinShots.Fit(raw, strip);
		}

		void Flow(GridLayoutGroup grid, int fallback)
		{
			if (grid != null) _flows.Add(new UiNodes.FlowGrid(grid, fallback, 28f));
		}

		public void Apply(bool shown)
		{
			// A card draft takes the page's place; the page steps aside until it is done.
			CreateDraft making = shown &&
				_c.Creating != null && _c.Creating.Kind == CreateKind.Map ? _c.Creating : null;
			UiNodes.Show(_page, shown && making == null);
			UiNodes.Show(_view, shown);
			// A draft at its Result step reveals the "coming" image and, below, replaces the note
			// text.
			bool finished = making != null && making.Current == CreateDraft.Step.Result;
			UiNodes.Show(_viewComing, finished);
			// Hiding returns before any refresh work, so none of the page state updates while it
			// is off screen.
			if (!shown) { _shownBefore = false; return; }
			if (making != null)
			{
				// Passing -1 keeps the "pick cards first" note from showing, since that note needs
				// a selected count of zero.
				ApplyView(_c.StylePicks, -1); if (finished) UiNodes.SetText(_viewNote, Locale.L("create.result.coming.map"));
				return;
			}
			if (!_shownBefore && HintQuota.Take("style.page.select_hint", 3))
				Toast.Show(ToastKind.Info, "style.page.select_hint");
			_shownBefore = true;
			StylePage s = _c.StylePicks;
			// Re-read the packs at most once a second.
			if (Time.unscaledTime - _packsReadAt > 1f)
			{
				_packsReadAt = Time.unscaledTime;
				if (s.RefreshPacks()) BuildPacks(s);
			}
			StylePage.Level lvl = s.Current;
			UiNodes.Show(_l1, lvl == StylePage.Level.Cards);
			UiNodes.Show(_l2, lvl == StylePage.Level.MapPacks);
			UiNodes.Show(_gallery, lvl == StylePage.Level.Gallery);
			UiNodes.Show(_done, lvl == StylePage.Level.Cards && _c.HasExit);
			UiNodes.Show(_use, lvl == StylePage.Level.MapPacks);
			int n = s.SelectedCount;
			if (lvl == StylePage.Level.Cards)
			{
				foreach (CardCell cc in _cards)
				{
					UiNodes.SetChoice(cc.Button, s.IsSelected(cc.Card));
					SetThumb(cc.Floor, StylePage.PackOf(cc.Card), false);
					UiNodes.Show(cc.Mark, StylePage.IsPicked(cc.Card));
				}
				// With three cards chosen from different packs, CommonPack returns null and the
				// text reads the selected count, a dot separator, then the "mixed" label.
				string common=s.CommonPack(); UiNodes.SetText(_selection,
					n==0 ? Locale.L("style.page.selected_none")
					: Locale.L("style.page.selected", n)+"  ·  "+(common!=null ? StylePage.PackName(common) : Locale.L("style.page.mixed")));
				UiNodes.Show(_tools, true);
				// Change needs at least one selected card; Reset needs any card that already has a
				// pick.
				UiNodes.SetUsable(_change, n > 0); UiNodes.SetUsable(_reset, s.AnyPicked());
			}
			else if (lvl == StylePage.Level.MapPacks)
			{
				UiNodes.SetText(_l2Title, Locale.L("style.page.pick_map", n));
				string cur = s.CommonPack();
				foreach (PackCell cell in _packs)
				{
					SetThumb(cell.Thumb, cell.Id, false);
					// The highlight follows the pending pack, while the "current" mark follows the
					// pack every selected card shares.
					UiNodes.SetChoice(cell.Button, cell.Id == s.Pending);
					string name = StylePage.PackName(cell.Id);
					UiNodes.SetText(cell.Label, cell.Id == cur ? name + " " + Locale.L("style.page.current_mark") : name);
				}
				UiNodes.SetUsable(_use, s.Pending != null);
			}
			ApplyView(s, n);
			Layout();
			foreach (UiNodes.FlowGrid g in _flows) g.Update();
		}

		/// <summary>
		/// Portrait places the preview above the panel area (anchors yMax to 1, full width);
		/// landscape places it left of it (0 to xMin, full height). Anchors and zeroed offsets are
		/// written only when they change.
		/// </summary>
		void ApplyView(StylePage s, int selected)
		{
			if (_viewRect != null)
			{
				Rect area = _c.PanelArea;
				Vector2 min = _c.Portrait ? new Vector2(0f, area.yMax) : Vector2.zero, max = _c.Portrait ? Vector2.one : new Vector2(area.xMin, 1f);
				if (_viewRect.anchorMin != min || _viewRect.anchorMax != max)
				{ _viewRect.anchorMin = min; _viewRect.anchorMax = max; _viewRect.offsetMin = _viewRect.offsetMax = Vector2.zero; }
			}
			ALLATRO.Sim.Card card = s.PreviewCard; string pack = s.PreviewPack;
			// The default mark shows when the preview card has no pick of its own and no pending
			// pack would override it.
			bool pendingDefault = s.Current == StylePage.Level.Cards || s.Pending == null;
			UiNodes.SetText(_viewTitle, Locale.L("style.page.preview", CardNames.Of(card), StylePage.PackName(pack))+(pendingDefault && !StylePage.IsPicked(card.Index) ? " "+Locale.L("style.page.default_mark") : ""));
			UiNodes.SetText(_viewNote, s.Current == StylePage.Level.Cards && selected == 0 ? Locale.L("style.page.pick_cards_first") : "");
		}

		void Layout()
		{
			// The pick wall: 13 cells per row, five rows.
			GridLayoutGroup wall=_rowGrids[0];
			if (wall!=null && wall.isActiveAndEnabled)
			{
				// Row 0's grid width stands in for all five rows, which share one cell size.
				float w = ((RectTransform)wall.transform).rect.width;
				float below = BelowWall;
				if (_scrollContent!=null && _wall!=null)
				{
					// Everything in the scroll content except the wall; that height is reserved
					// below the wall when it exceeds one pixel.
					float spacers = LayoutUtility.GetPreferredHeight(_scrollContent)-LayoutUtility.GetPreferredHeight(_wall);
					if (spacers>1f) below = spacers;
				}
				float h = _scrollView!=null ? _scrollView.rect.height-below : 600f;
				if (w>1f && h>1f) {
					// Refit only when the wall's size changes.
					if (!Mathf.Approximately(w, _wallWidth) || !Mathf.Approximately(h, _wallHeight)) {
					_wallWidth=w; _wallHeight=h;
					// Example: w=700 and h=500 give cell=floor(652/13)=50,
					// faceH=round(46*1.41)=65, strip=floor(476/5)-65-6=24 (within 14..195) and
					// rowH=95.
					float cell = Mathf.Max(8f, Mathf.Floor((w-48f)/13f));
					float faceH = Mathf.Round((cell-4f)*FaceAspect);
					float strip = Mathf.Floor((h-24f)/5f)-faceH-6f; strip=Mathf.Clamp(strip, MinStrip, faceH*MaxStripFaces);
					float rowH = faceH+strip+6f;
					foreach (CardCell cw in _cards)
					{
						// The face is pinned to the top, stretched to the cell width less 4 px,
						// and sized to faceH tall.
						if (cw.Face!=null) { var r=cw.Face.rectTransform; r.anchorMin=new Vector2(0,1); r.anchorMax=Vector2.one; r.pivot=new Vector2(0.5f,1f);
							r.anchoredPosition=new Vector2(0,-CellInset); r.sizeDelta=new Vector2(-4,faceH); }
						if (cw.Floor!=null) { var r=cw.Floor.rectTransform; r.anchorMin=Vector2.zero; r.anchorMax=Vector2.one;
							// The floor fills the space under the face, with 2 px margins.
							r.offsetMin=new Vector2(2,2); r.offsetMax=new Vector2(-CellInset,-(faceH+4)); }
					}
					for (int r=0;r<5;r++) {
						if (_rowGrids[r]!=null) { _rowGrids[r].cellSize=new Vector2(cell, rowH); _rowGrids[r].spacing=new Vector2(CardGap, CardGap); }
						// The row, its head and its card grid all get rowH, so their layout
						// heights agree.
						if (_rowSizes[r]!=null) _rowSizes[r].minHeight=_rowSizes[r].preferredHeight=rowH;
						var hh = _heads[r]!=null ? _heads[r].GetComponent<LayoutElement>() : null; if (hh!=null) hh.minHeight=hh.preferredHeight=rowH;
						var rgLE = _rowGrids[r]!=null ? _rowGrids[r].GetComponent<LayoutElement>() : null;
						if (rgLE!=null) rgLE.minHeight=rgLE.preferredHeight=rowH;
					}
					// Floors are refitted after resizing, so their thumbnails match the new strip
					// size.
					foreach (CardCell cw in _cards) SkinShots.Fit(cw.Floor, false);
					}
				}
			}
			// Pack cells are at least 200 wide and 0.82 of their width tall.
			Columns(_packGrid, MinPackWidth, ref _packWidth, w => Mathf.Floor(w*PackAspect));
		}

		/// <summary>Most columns (one to six) that keep each cell at least minWidth wide,
		/// then the cell width that exactly fills the grid; the cell height comes from
		/// the given function.</summary>
		static void Columns(GridLayoutGroup grid, float minWidth, ref float last, System.Func<float, float> height)
		{
			if (grid == null || !grid.isActiveAndEnabled) return;
			float width = ((RectTransform)grid.transform).rect.width;
			// Skips refitting while the width is unchanged, or while the grid has no measured
			// width yet.
			if (width <= 1f || Mathf.Approximately(width, last)) return;
			last = width;
			// Example: width 640 and spacing 10 give floor(650/210)=3 columns, then
			// cell=floor(620/3)=206, and the pack height is floor(206*0.82)=168.
			int n = Mathf.Clamp(Mathf.FloorToInt((width + grid.spacing.x) / (minWidth + grid.spacing.x)), 1, 6);
			float cell = Mathf.Floor((width - grid.spacing.x * (n - 1)) / n);
			grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; grid.constraintCount = n;
			grid.cellSize = new Vector2(cell, height(cell));
		}

		sealed class CardCell { public int Card; public Button Button; public RawImage Face, Floor; public GameObject Mark; }
		sealed class PackCell { public string Id; public Button Button; public RawImage Thumb; public TMP_Text Label; }
	}
}
