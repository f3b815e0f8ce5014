/*
 * Backs a dialog that plans building levels as one table of rows, holding the model's existing
 * levels plus new ones, and turns that table into creation and update lists. The user can insert,
 * delete and quick-add rows, retype elevations or heights, and toggle structural options. Each
 * such path changes elevations or names, re-sorts Rows by descending elevation where needed, and
 * ends in Validate. Validate parses elevations, derives heights, sets error flags and status text,
 * and rebuilds Preview, Specs and Updates. A shared _suspend flag lets bulk edits end in a single
 * Validate, and a static Snapshot carries new rows and options from one Create into the next
 * dialog opened in the same process.
 */
using TalvoLix.GridGenerator;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Input;

namespace TalvoLix.LevelGenerator
{
    public sealed class LevelGeneratorViewModel : ObservableBase
    {
        // ---- session memory --------------------------------------------
        private static Snapshot _last;

        /// <summary>
        /// Set to Create by CreateCommand and to None by CancelCommand, just before RequestClose is
        /// raised.
        /// </summary>
        public LevelDialogAction PendingAction { get; set; }

        public event System.Action<bool> RequestClose;                     // true → Create, else cancel
        /// <summary>
        /// Raised at the end of every Validate and whenever the selection changes.
        /// </summary>
        public event System.EventHandler GeometryChanged;

        /// <summary>
        /// Spacing for the seed rows, and the fallback step Typical uses when a row has no positive
        /// gap below it.
        /// </summary>
        private readonly double _defaultStorey;
        /// <summary>
        /// Validate checks this row's raw Height text instead of overwriting it with a derived
        /// value, and EndEdit clears it.
        /// </summary>
        private LevelRow _heightEditRow;                         // the row being edited in the Height column
        /// <summary>
        /// While true, OnRowEdited, OnHeightEdited and Validate return at once, so a loop over many
        /// rows ends in one explicit Validate.
        /// </summary>
        private bool _suspend;

        public LevelGeneratorViewModel(string unitSymbol,
            IEnumerable<ExistingLevel> existing, IList<string> levelTypeNames,
            double defaultStoreyHeight, double defaultStrOffset)
        {
            // The "mm" default matters later, because StatHeight and StatTop convert to metres
            // only when the symbol is exactly "mm".
            UnitSymbol      = unitSymbol ?? "mm";
            _defaultStorey  = defaultStoreyHeight;
            LevelTypes      = levelTypeNames ?? new List<string>();
            _archType       = LevelTypes.FirstOrDefault();
            // The structural type is the first name containing "SSL" or "Struct", ignoring case,
            // else the architectural type; both stay null when no type names are given.
            _strType        = LevelTypes.FirstOrDefault(n => n.IndexOf("SSL", System.StringComparison.OrdinalIgnoreCase) >= 0
                                                          || n.IndexOf("Struct", System.StringComparison.OrdinalIgnoreCase) >= 0) ?? _archType;
            _strDefault     = Fmt(defaultStrOffset);
            // The default storey height becomes three equal spans, so 3000 gives "3000*3".
            _quickAdd       = Fmt(defaultStoreyHeight) + "*3";

            Rows = new System.Collections.ObjectModel.ObservableCollection<LevelRow>();

            // Existing levels come first and are marked existing, so Delete and the ripple loops
            // never touch them.
            foreach (var l in existing ?? System.Linq.Enumerable.Empty<ExistingLevel>())
                AddRow(new LevelRow(l.Name, Fmt(l.Elevation), isExisting: true, l.Id));

            // A saved snapshot wins over seeding; seed rows appear only when nothing was saved and
            // the model has no levels. If ApplyTo skips its rows because a name is taken, no seed
            // rows are added either.
            if (_last != null) _last.ApplyTo(this);
            else if (Rows.Count == 0)
            {
                // With a 3000 default this seeds L0 at -3000, L1 at 0 and L2 at 3000.
                AddRow(new LevelRow("L0", Fmt(-_defaultStorey), false, 0));
                AddRow(new LevelRow("L1", "0", false, 0));
                AddRow(new LevelRow("L2", Fmt( _defaultStorey), false, 0));
            }

            // Puts the highest level first; SortRows reads the Elevation text, so this works
            // before Validate has cached ElevationValue.
            SortRows();
            // A new row is preferred for selection, so quick-add and insert start from a level
            // being planned.
            SelectedRow = Rows.FirstOrDefault(r => r.IsNew) ?? Rows.FirstOrDefault();

            VisibleRows = CollectionViewSource.GetDefaultView(Rows);
            // Existing rows are hidden only when ShowExisting is false; the ShowExisting setter
            // refreshes the view for this filter.
            VisibleRows.Filter = o => _showExisting || ((LevelRow)o).IsNew;

            InsertAboveCommand = new RelayCommand(_ => Insert(+1), _ => SelectedRow != null);
            InsertBelowCommand = new RelayCommand(_ => Insert(-1), _ => SelectedRow != null);
            // Delete stays disabled on existing rows, and Delete checks this again itself.
            DeleteCommand      = new RelayCommand(_ => Delete(SelectedRow), _ => SelectedRow != null && SelectedRow.IsNew);
            QuickAddCommand    = new RelayCommand(_ => DoQuickAdd(), _ => !QuickAddError);
            // The snapshot is taken before the dialog closes, so the next dialog in this process
            // can restore these rows and options.
            CreateCommand      = new RelayCommand(_ => { PendingAction = LevelDialogAction.Create; _last = new Snapshot(this); RequestClose?.Invoke(true); }, _ => CanCreate);
            CancelCommand      = new RelayCommand(_ => { PendingAction = LevelDialogAction.None;   RequestClose?.Invoke(false); }, null);

            // Runs once so every status, stat and output list holds a value before the view binds
            // to it.
            Validate();
        }

        // ---- collections -------------------------------------------------
        public System.Collections.ObjectModel.ObservableCollection<LevelRow> Rows { get; }
        public ICollectionView VisibleRows { get; }
        public IList<string> LevelTypes { get; }

        public string UnitSymbol { get; }

        public ICommand InsertAboveCommand { get; }
        public ICommand InsertBelowCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand QuickAddCommand { get; }
        public ICommand CreateCommand { get; }
        public ICommand CancelCommand { get; }

        // ---- selection / quick add ---------------------------------------
        private LevelRow _selected;
        public LevelRow SelectedRow
        {
            get => _selected;
            // A new selection changes the quick-add base, so the hint and preview are refreshed
            // and commands are requeried.
            set { if (Set(ref _selected, value)) { Raise(nameof(QuickAddHint)); RefreshQuickAdd(); CommandManager.InvalidateRequerySuggested(); GeometryChanged?.Invoke(this, System.EventArgs.Empty); } }
        }

        private string _quickAdd;
        public string QuickAdd { get => _quickAdd; set { if (Set(ref _quickAdd, value)) RefreshQuickAdd(); } }

        private bool _ripple = true;
        public bool Ripple { get => _ripple; set => Set(ref _ripple, value); }

        private bool _showExisting = true;
        public bool ShowExisting
        {
            get => _showExisting;
            // The filter reads _showExisting only when the view refreshes, so the refresh has to
            // follow the change.
            set { if (Set(ref _showExisting, value)) VisibleRows.Refresh(); }
        }

        // ---- structural options ------------------------------------------
        private bool _createStructural = true;
        /// <summary>
        /// Structural switches re-run Validate because they change errors, preview and Specs; the
        /// level type and plan options below do not.
        /// </summary>
        public bool CreateStructural { get => _createStructural; set { if (Set(ref _createStructural, value)) Validate(); } }

        private string _strDefault;
        public string StrDefaultOffset { get => _strDefault; set { if (Set(ref _strDefault, value)) Validate(); } }

        private string _strPattern = "{name}-SSL";
        public string StrNamePattern { get => _strPattern; set { if (Set(ref _strPattern, value)) Validate(); } }

        private string _archType;
        public string ArchLevelType { get => _archType; set => Set(ref _archType, value); }

        private string _strType;
        public string StrLevelType { get => _strType; set => Set(ref _strType, value); }

        private bool _floorPlans = true;
        public bool FloorPlans { get => _floorPlans; set => Set(ref _floorPlans, value); }

        private bool _ceilingPlans;
        public bool CeilingPlans { get => _ceilingPlans; set => Set(ref _ceilingPlans, value); }

        private bool _structuralPlans = true;
        public bool StructuralPlans { get => _structuralPlans; set => Set(ref _structuralPlans, value); }

        // ---- "all" checkbox ----------------------------------------------
        public bool? AllChecked
        {
            get
            {
                var news = Rows.Where(r => r.IsNew).ToList();
                // Tri-state: true when every new row is ticked or there are none, false when none
                // are ticked, null when mixed.
                if (news.Count == 0 || news.All(r => r.Create)) return true;
                if (!news.Any(r => r.Create)) return false;
                return null;
            }
            set
            {
                // A null from the checkbox counts as unticking all.
                bool v = value == true;
                // Suspending keeps each row's Create change from validating; the single Validate
                // below runs after the flag is cleared.
                _suspend = true;
                foreach (var r in Rows.Where(r => r.IsNew)) r.Create = v;
                _suspend = false;
                Validate();
            }
        }

        /// <summary>
        /// Rows report edits here, and the report is ignored while a bulk change is under way.
        /// </summary>
        internal void OnRowEdited() { if (!_suspend) Validate(); }

        // ---- status & derived stats --------------------------------------
        public string CountChip { get; private set; }

        public string TableStatus { get; private set; }
        /// <summary>0=ok, 1=warn, 2=error</summary>
        public int TableStatusKind { get; private set; }

        public string StrStatus { get; private set; }
        public bool StrStatusIsError { get; private set; }
        public bool StrDefaultError { get; private set; }
        public bool StrPatternError { get; private set; }

        public bool QuickAddError { get; private set; }
        public string QuickAddStatus { get; private set; }
        public string QuickAddButton { get; private set; }
        /// <summary>
        /// Falls back to "the top level" text when nothing is selected, matching QuickAddBase's
        /// choice of the highest row.
        /// </summary>
        public string QuickAddHint => "Add storeys above " + (SelectedRow?.TrimmedName ?? "the top level");

        public string StatNew { get; private set; }
        public string StatHeight { get; private set; }
        public string StatTop { get; private set; }

        public bool CanCreate { get; private set; }
        public string CreateLabel { get; private set; }

        /// <summary>True when there are no new levels.</summary>
        public bool IsEmpty => Rows.Count(r => r.IsNew) == 0;

        // ---- height column editing ---------------------------------------

        internal void OnHeightEdited(LevelRow r)
        {
            if (_suspend) return;
            _heightEditRow = r;            // looser validation on this one
            // A positive height moves this row to the row below plus the height. Example: below at
            // 3000, height 3500 and old elevation 6000 give 6500 and a delta of 500.
            if (Num(r.Height) is double h && h > 0
                && Below(r) is LevelRow below && r.HasElevation)
            {
                double oldElev = r.ElevationValue;
                double newElev = below.ElevationValue + h;
                double delta   = newElev - oldElev;
                // With ripple on, every new row above the old elevation shifts by the same delta
                // so its own height stays the same; existing rows never move.
                if (_ripple)
                    foreach (var o in Rows)
                        if (o != r && o.IsNew && o.HasElevation && o.ElevationValue > oldElev)
                            o.SetElevationSilently(Fmt(o.ElevationValue + delta));
                // This row moves last, so the loop above, which skips it, compares the others
                // against its old elevation.
                r.SetElevationSilently(Fmt(newElev));
            }
            Validate();
        }

        /// <summary>
        /// Ends a height edit: the row's Height goes back to being derived, and re-sorting waits
        /// until now so the row doesn't jump while typed into.
        /// </summary>
        public void EndEdit() { _heightEditRow = null; SortRows(); Validate(); }

        // ---- ops ---------------------------------------------------------

        private void Insert(int dir)
        {
            var src = SelectedRow;
            // Without a parsed elevation there is nothing to step from, so the command does
            // nothing.
            if (src == null || !src.HasElevation) return;

            // Example: selection at 6000 with a row at 3000 below gives 3000, so insert-above
            // places the new row at 9000.
            double typical = Typical(src);
            double newElev = src.ElevationValue + dir * typical;

            // Ripple pushes new rows beyond the selection away by one step first: up for above,
            // down for below. This keeps the spacing and frees the slot.
            if (_ripple)
                foreach (var r in Rows.Where(x => x.IsNew && x.HasElevation))
                    if ((dir > 0 && r.ElevationValue > src.ElevationValue)
                     || (dir < 0 && r.ElevationValue < src.ElevationValue))
                        r.SetElevationSilently(Fmt(r.ElevationValue + dir * typical));

            // The name is chosen before AddRow, so NameForInsert's row count excludes the new row;
            // Unique then settles any remaining clash.
            var row = new LevelRow(Unique(NameForInsert(src, dir)), Fmt(newElev), false, 0);
            AddRow(row);
            SortRows();
            SelectedRow = row;
            Validate();
        }

        /// <summary>
        /// Continues the selected row's numbering. "L03" splits into prefix "L", number 3 and width
        /// 2, so names keep their zero padding.
        /// </summary>
        private string NameForInsert(LevelRow s, int dir)
        {
            var m = Numbered.Match(s.TrimmedName);
            if (!m.Success) return "Level " + (Rows.Count + 1);
            string pre = m.Groups[1].Value;
            int    n   = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            int    w   = m.Groups[2].Value.Length;

            // Basement numbers grow downward. Below B2, new rows B3 and deeper become B4 and on,
            // and the new row takes B3. Above B2 it takes B1 only if that name is free.
            if (pre.Trim().Equals("B", System.StringComparison.OrdinalIgnoreCase))
            {
                if (dir < 0) { Renumber(pre, n + 1, +1); return Mk(pre, n + 1, w); }   // new basement goes deeper
                else if (n > 1 && !NameTaken(Mk(pre, n - 1, w))) return Mk(pre, n - 1, w); // closes the gap
                else return "Level " + (Rows.Count + 1);                                 // no honest name — fall back
            }
            else
            {
                // Above L2, new rows L3 and up are bumped by one and the new row takes L3. Below,
                // it takes L1 if free, else bumps L2 and up so it can take L2.
                if (dir > 0) { Renumber(pre, n + 1, +1); return Mk(pre, n + 1, w); }
                else if (n > 0 && !NameTaken(Mk(pre, n - 1, w))) return Mk(pre, n - 1, w);
                else if (n == 0 && Below(s) == null) return "B1";                         // ground → new first basement
                else { Renumber(pre, n, +1); return Mk(pre, n, w); }                      // slot opened by the bump
            }
        }

        private void DoQuickAdd()
        {
            // A bad spacing text makes this a no-op; the command is also disabled while
            // QuickAddError is set.
            var spans = SpacingParser.Parse(_quickAdd, out var err);
            if (err != null) return;

            var baseRow  = QuickAddBase();
            // With no base row, or one without an elevation, the new storeys stack from 0.
            double start = baseRow != null && baseRow.HasElevation ? baseRow.ElevationValue : 0;
            double add   = spans.Sum();

            // Ripple lifts new rows above the base by the total of all spans; "3600*3" moves them
            // up 10800.
            if (baseRow != null && _ripple)
                foreach (var r in Rows.Where(x => x.IsNew && x.HasElevation && x.ElevationValue > start))
                    r.SetElevationSilently(Fmt(r.ElevationValue + add));

            // With apply true, NextNames also renumbers the rows above so the continued names
            // don't collide.
            var names = NextNames(baseRow, spans.Count, apply: true);
            LevelRow last = null;
            for (int i = 0; i < spans.Count; i++)
            {
                // Elevations add up span by span. From a base at 3000, "3600*2" gives 6600 and
                // 10200.
                start += spans[i];
                last = new LevelRow(Unique(names[i]), Fmt(start), false, 0);
                AddRow(last);
            }
            SortRows();
            SelectedRow = last;
            Validate();
        }

        private void Delete(LevelRow r)
        {
            // Existing levels can't be removed here, only edited.
            if (r == null || r.IsExisting) return;
            int i = Rows.IndexOf(r);
            Rows.RemoveAt(i);
            // Selection moves to the row that took the deleted row's index, or to the new last
            // row, so repeated deletes walk down the table.
            SelectedRow = Rows.Count == 0 ? null : Rows[System.Math.Min(i, Rows.Count - 1)];
            Validate();
        }

        /// <summary>
        /// Every row gets its Owner set before it joins Rows.
        /// </summary>
        private void AddRow(LevelRow r) { r.Owner = this; Rows.Add(r); }

        private void SortRows()
        {
            // A stable sort by elevation, highest first. Rows whose Elevation text doesn't parse
            // sink to the bottom via double.MinValue, and ties keep their current order.
            var ordered = Rows.Select((r, i) => new { r, i })
                              .OrderByDescending(x => Num(x.r.Elevation) ?? double.MinValue).ThenBy(x => x.i)
                              .Select(x => x.r).ToList();
            // Rows are reordered in place with Move instead of replacing the collection, so the
            // same row objects and bindings stay.
            for (int i = 0; i < ordered.Count; i++)
                { int j = Rows.IndexOf(ordered[i]); if (j != i) Rows.Move(j, i); }
        }

        /// <summary>The row above which quick-add appends: the selection, else the top.</summary>
        private LevelRow QuickAddBase()
        {
            // HasElevation and ElevationValue come from the last Validate.
            return SelectedRow ?? Rows.Where(r => r.HasElevation).OrderByDescending(r => r.ElevationValue).FirstOrDefault();
        }

        /// <summary>Names that would continue after <paramref name="b"/>. Renumbers if asked.</summary>
        private List<string> NextNames(LevelRow b, int count, bool apply)
        {
            var names = new List<string>();
            // Match.Empty never succeeds, so having no base row leads to "Level N" names.
            var m = b != null ? Numbered.Match(b.TrimmedName) : System.Text.RegularExpressions.Match.Empty;
            // Basement numbers grow downward, so storeys added above one take "Level N" names, as
            // Insert does when it has no basement name left.
            if (m.Success && !m.Groups[1].Value.Trim().Equals("B", System.StringComparison.OrdinalIgnoreCase))
            {
                // From base "L2" with count 3, apply first bumps new L3 and up by 3, and the names
                // returned are L3, L4, L5.
                string pre = m.Groups[1].Value; int n = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), w = m.Groups[2].Value.Length;
                if (apply) Renumber(pre, n + 1, count);
                for (int k = 1; k <= count; k++) names.Add(Mk(pre, n + k, w));
            }
            else
                for (int k = 1; k <= count; k++) names.Add("Level " + (Rows.Count + k));
            return names;
        }

        private void Renumber(string prefix, int from, int k)
        {
            // Only new rows whose prefix matches exactly, case included, and whose number is at
            // least from are shifted by k. The width is kept, so "L09" plus 1 becomes "L10".
            foreach (var r in Rows.Where(r => r.IsNew).OrderByDescending(r => r.ElevationValue))
            {
                var m = Numbered.Match(r.TrimmedName);
                if (!m.Success || m.Groups[1].Value != prefix) continue;
                int n = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                if (n >= from) r.SetNameSilently(Mk(prefix, n + k, m.Groups[2].Value.Length));
            }
        }

        /// <summary>
        /// The comparison ignores case, the same way Validate groups duplicate names.
        /// </summary>
        private bool NameTaken(string n) => Rows.Any(r => string.Equals(r.TrimmedName, n, System.StringComparison.OrdinalIgnoreCase));

        private string Unique(string n)
        {
            if (!NameTaken(n)) return n;
            // When "L3" is taken this tries "L3 (2)", "L3 (3)" and so on, stopping at the first
            // free one.
            int k = 2; while (NameTaken(n + " (" + k + ")")) k++;
            return n + " (" + k + ")";
        }

        private LevelRow Below(LevelRow r)
        {
            if (!r.HasElevation) return null;
            // The nearest row at or below this one. An equal elevation counts as below, so two
            // levels at the same height get a height of 0 between them.
            return Rows.Where(x => x != r && x.HasElevation && x.ElevationValue <= r.ElevationValue)
                       .OrderByDescending(x => x.ElevationValue).FirstOrDefault();
        }

        private double Typical(LevelRow r)
        {
            var below = Below(r);
            // Without a row below, or with a zero or negative gap, the default storey height is
            // used as the step.
            double gap = below != null ? r.ElevationValue - below.ElevationValue : 0;
            return gap > 0 ? gap : _defaultStorey;
        }

        // ---- validation --------------------------------------------------

        private void Validate()
        {
            if (_suspend) return;

            // Elevations are parsed only here, and other methods rely on these cached HasElevation
            // and ElevationValue values.
            foreach (var r in Rows) { r.HasElevation = TryNum(r.Elevation, out var e); r.ElevationValue = e; }

            // The offset is an error only while structural levels are wanted. Otherwise a bad
            // value falls back to 0, which keeps the later arithmetic defined.
            StrDefaultError = _createStructural && !TryNum(_strDefault, out double strDefault);
            if (!TryNum(_strDefault, out strDefault)) strDefault = 0;

            string pat = _strPattern ?? "";
            // The pattern must contain {name}, and the text left after removing every {name} may
            // hold none of the forbidden characters.
            StrPatternError = _createStructural && (!pat.Contains("{name}") || BadChars.IsMatch(pat.Replace("{name}", "")));

            var errs = new List<string>();
            var warns = new List<string>();
            // Groups every row, existing and unticked included, by trimmed name, ignoring case. It
            // backs both the duplicate-name check and the structural clash check.
            var byName = Rows.GroupBy(r => r.TrimmedName, System.StringComparer.OrdinalIgnoreCase)
                             .ToDictionary(g => g.Key, g => g.ToList(), System.StringComparer.OrdinalIgnoreCase);

            foreach (var r in Rows)
            {
                // All flags are cleared first, because each pass sets them from scratch.
                r.HeightError = r.StrOffsetError = r.ElevationError = r.ElevationWarning = r.NameError = false;
                r.Message = null;

                // An empty structural offset cell shows the default offset in grey.
                r.StrPlaceholder = r.IsNew ? _strDefault : "";

                var below = Below(r);
                // The top row, or any row with nothing below, has no height to edit.
                r.HeightEditable = below != null;
                // Height is *derived* from Elevation, so the two can never drift apart.
                // The exception is the row being typed into, which keeps raw text until it commits.
                if (!ReferenceEquals(r, _heightEditRow))
                    r.SetHeightSilently(below != null ? Fmt(r.ElevationValue - below.ElevationValue) : "");

                // Checks run from name to elevation to height to offset. The first failing check
                // sets Message, and later ones keep it through ??.
                string n = r.TrimmedName;
                if (n.Length == 0)                  { r.NameError = true; r.Message = "Level name is required"; }
                else if (BadChars.IsMatch(n))       { r.NameError = true; r.Message = "“" + n + "” contains a character Revit doesn’t allow ( \\ : { } [ ] | ; < > ? ` ~ )"; }
                else if (byName[n].Count > 1)       { r.NameError = true;
                    // The wording depends on the first other row sharing the name, whether it is
                    // in the model or also new.
                    var other = byName[n].First(x => !ReferenceEquals(x, r));
                    r.Message = other.IsExisting ? "“" + n + "” already exists in the model" : "Name “" + n + "” is used twice"; }

                if (!r.HasElevation) { r.ElevationError = true; r.Message = r.Message ?? "Elevation of “" + n + "” must be a number"; }

                // Only the row being typed into has its raw height text checked, since other rows'
                // heights are derived.
                if (ReferenceEquals(r, _heightEditRow))
                    if (!TryNum(r.Height, out var h) || h <= 0) { r.HeightError = true; r.Message = r.Message ?? "Floor height must be greater than 0"; }

                if (_createStructural && !string.IsNullOrWhiteSpace(r.StrOffset) && !TryNum(r.StrOffset, out _))
                    { r.StrOffsetError = true; r.Message = r.Message ?? "Structural offset must be a number"; }

                // Errors on unticked new rows or unchanged existing rows still mark the row but
                // don't block Create.
                bool willCreate = r.IsNew ? r.Create : r.IsModifiedExisting;
                // A row that already has an error skips the duplicate-elevation check, so it shows
                // only its error.
                if (r.Message != null) { if (willCreate) errs.Add(r.Message); continue; }

                if (r.HasElevation)
                {
                    // Elevations within 1e-6 count as equal. This yields a warning, which doesn't
                    // disable Create.
                    var dupe = Rows.FirstOrDefault(x => !ReferenceEquals(x, r) && x.HasElevation && System.Math.Abs(x.ElevationValue - r.ElevationValue) < 1e-6);
                    if (dupe != null)
                    {
                        r.ElevationWarning = true;
                        r.Message = "“" + n + "” has the same elevation as “" + dupe.TrimmedName + "”";
                        if (willCreate) warns.Add(r.Message);
                    }
                }
            }

            var news = Rows.Where(r => r.IsNew && r.Create).ToList();

            // structural clash: expand every new level's pattern and look for collisions
            if (_createStructural && !StrPatternError)
                foreach (var r in news.Where(r => r.TrimmedName.Length > 0))
                {
                    // With the default pattern, "L2" becomes "L2-SSL", which is checked against
                    // every name in the table.
                    string sn = pat.Replace("{name}", r.TrimmedName);
                    if (byName.ContainsKey(sn)) { r.StrOffsetError = true; errs.Add("Structural name “" + sn + "” clashes with another level"); }
                }

            string strErr = StrDefaultError ? "Default offset must be a number"
                          : StrPatternError ? "Name pattern must contain {name} and no \\ : { } [ ] | ; < > ? ` ~"
                          : null;

            // Edited existing rows with a valid elevation become updates, whether or not a name
            // error was flagged on them.
            var editedExisting = Rows.Where(r => r.IsModifiedExisting).Where(r => r.HasElevation)
                                     .Select(r => new LevelUpdateSpec { Id = r.ExistingId, Name = r.TrimmedName, Elevation = r.ElevationValue })
                                     .ToList();

            int newCount = news.Count;
            int strCount = _createStructural ? newCount : 0;
            int updCount = editedExisting.Count;

            // An empty run is an error, so Create needs at least one ticked new level or one
            // changed existing level.
            if (newCount == 0 && updCount == 0) errs.Add("Tick at least one new level to create, or edit a level in the model");

            var top = news.Where(r => r.HasElevation).OrderByDescending(r => r.ElevationValue).FirstOrDefault();
            // The first error found outranks any warning; TableStatusKind follows the 0, 1, 2
            // scheme.
            if (errs.Count > 0) { TableStatus = errs[0]; TableStatusKind = 2; }
            else if (warns.Count > 0) { TableStatus = "⚠ " + warns[0] + " — allowed, but check it"; TableStatusKind = 1; }
            else { TableStatus = top == null ? "" : string.Format("✓ {0} new levels · top at {1} {2}", newCount, Signed(top.ElevationValue), UnitSymbol); TableStatusKind = 0; }

            StrStatusIsError = strErr != null;
            if (strErr != null) StrStatus = strErr;
            else if (!_createStructural) StrStatus = "Structural levels won’t be created";
            else if (top == null) StrStatus = "";
            else
            {
                // The example uses the top new level's own offset when it parses, else the
                // default. A top at 9000 with offset 200 shows "+9,200".
                double ex = TryNum(top.StrOffset, out var sx) ? sx : strDefault;
                StrStatus = string.Format("✓ e.g. {0} at {1} {2} · override per level in the Str. offset column",
                    pat.Replace("{name}", top.TrimmedName), Signed(top.ElevationValue + ex), UnitSymbol);
            }
            // The structural error joins errs only after TableStatus is set, so it shows in the
            // structural panel yet still blocks Create.
            if (strErr != null) errs.Add(strErr);

            var preview = new List<PreviewLevel>();
            var specs   = new List<LevelSpec>();
            // Rows without a parsed elevation are left out of the preview and of Specs.
            foreach (var r in Rows.Where(r => r.HasElevation))
            {
                // Existing rows count as Existing even when edited; unticked new rows show as
                // Excluded.
                PreviewKind kind = r.IsExisting ? PreviewKind.Existing : r.Create ? PreviewKind.New : PreviewKind.Excluded;
                preview.Add(new PreviewLevel { Name = r.TrimmedName, Elevation = r.ElevationValue, Kind = kind, Row = r });
                if (kind == PreviewKind.New)
                {
                    specs.Add(new LevelSpec { Name = r.TrimmedName, Elevation = r.ElevationValue });
                    if (_createStructural)
                    {
                        // A blank offset uses the default. An unparsable one gives NaN, and the
                        // structural level is skipped because its error was already flagged.
                        double offset = string.IsNullOrWhiteSpace(r.StrOffset) ? strDefault
                                      : TryNum(r.StrOffset, out var v) ? v : double.NaN;
                        if (!double.IsNaN(offset))
                        {
                            string sn = pat.Replace("{name}", r.TrimmedName);
                            preview.Add(new PreviewLevel { Name = sn, Elevation = r.ElevationValue + offset, Kind = PreviewKind.Structural, Row = r });
                            specs.Add(new LevelSpec { Name = sn, Elevation = r.ElevationValue + offset, IsStructural = true });
                        }
                    }
                }
            }
            // The output lists are replaced on every pass and never edited in place.
            Preview = preview; Specs = specs; Updates = editedExisting;

            // Stats cover only architectural levels, new and existing; structural and excluded
            // entries are left out.
            var levels = preview.Where(p => p.Kind == PreviewKind.New || p.Kind == PreviewKind.Existing).ToList();
            CountChip = string.Format("{0} new · {1} in model", Rows.Count(r => r.IsNew), Rows.Count(r => r.IsExisting));
            StatNew = strCount > 0  ? newCount + " + " + strCount + " str" : newCount.ToString(CultureInfo.InvariantCulture);
            // In mm the span is shown in metres with one decimal, so a spread from -3000 to 9000
            // reads "12.0 m".
            StatHeight = levels.Count > 1
                ? (UnitSymbol == "mm" ? ((levels.Max(p => p.Elevation) - levels.Min(p => p.Elevation)) / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " m"
                                      : Fmt(levels.Max(p => p.Elevation) - levels.Min(p => p.Elevation)) + " " + UnitSymbol)
                : "—";
            var t = levels.OrderByDescending(p => p.Elevation).FirstOrDefault();
            // In mm the top is shown in metres, so "L3" at 9000 reads "L3 · +9 m".
            StatTop = t == null ? "—" : UnitSymbol == "mm" ? t.Name + " · " + Signed(t.Elevation / 1000.0) + " m" : t.Name + " · " + Signed(t.Elevation);

            CanCreate   = errs.Count == 0;
            // The label counts structural levels too. When nothing new is ticked and there are no
            // errors, it offers to apply the edits to existing levels instead.
            CreateLabel = CanCreate ? newCount + strCount > 0 ? "Create " + (newCount + strCount) + " levels"
                                                              : "Apply " + updCount + " level change" + (updCount == 1 ? "" : "s")
                                    : "Fix errors to continue";

            // Raise is off here because Raise(string.Empty) below already reports every property
            // as changed.
            RefreshQuickAdd(raise: false);
            // Each row re-raises its bindings, since its flags and messages changed without going
            // through setters.
            foreach (var r in Rows) r.RaiseAll();
            Raise(string.Empty);
            CommandManager.InvalidateRequerySuggested();
            GeometryChanged?.Invoke(this, System.EventArgs.Empty);
        }

        private void RefreshQuickAdd(bool raise = true)
        {
            var spans = SpacingParser.Parse(_quickAdd, out var err);
            if (err != null)
            {
                QuickAddError  = true;
                // The parser's wording is swapped for storey wording. Only these exact phrases
                // change, and any other message passes through as is.
                QuickAddStatus = err.Replace(" — use 6000 or 6000*5", " — use 3600 or 3600*4")
                                    .Replace("e.g. 6000*5",          "e.g. 3600*4")
                                    .Replace("at least one bay",      "at least one storey height")
                                    .Replace("Too many bays",         "Too many storeys");
                QuickAddButton = "Add levels";
            }
            else
            {
                QuickAddError = false;
                var baseRow = QuickAddBase();
                // Names are previewed without renumbering, so typing in the quick-add box never
                // renames rows.
                var names = NextNames(baseRow, spans.Count, apply: false);
                double total = spans.Sum();
                // Counts the new rows that ripple would lift, matching what DoQuickAdd moves.
                int shifted = baseRow != null && _ripple
                    ? Rows.Count(x => x.IsNew && x.HasElevation && x.ElevationValue > baseRow.ElevationValue)
                    : 0;
                // From base "L2" with "3600*3" and ripple off this reads "Adds L3 … L5 above L2 ·
                // 10,800 mm in total"; the digit grouping follows the current culture.
                QuickAddStatus = "Adds " + names[0] + (names.Count > 1 ? " … " + names[names.Count - 1] : "")
                               + " above " + (baseRow != null ? baseRow.TrimmedName : "±0")
                               + (shifted > 0 ? string.Format(" · {0} level{1} above move up {2:N0} {3}", shifted, shifted > 1 ? "s" : "", total, UnitSymbol)
                                              : string.Format(" · {0:N0} {1} in total", total, UnitSymbol));
                QuickAddButton = "Add " + spans.Count + (spans.Count > 1 ? " levels" : " level");
            }
            if (raise) { Raise(nameof(QuickAddError)); Raise(nameof(QuickAddStatus)); Raise(nameof(QuickAddButton)); CommandManager.InvalidateRequerySuggested(); }
        }

        /// <summary>
        /// Outputs for the caller after the dialog closes, rebuilt by each Validate.
        /// </summary>
        public IReadOnlyList<PreviewLevel> Preview { get; private set; } = new List<PreviewLevel>();
        public IReadOnlyList<LevelSpec> Specs { get; private set; } = new List<LevelSpec>();
        public IReadOnlyList<LevelUpdateSpec> Updates { get; private set; } = new List<LevelUpdateSpec>();

        // ---- helpers -----------------------------------------------------

        private static readonly Regex BadChars = new Regex("[\\\\:{}\\[\\]|;<>?`~]", RegexOptions.Compiled);
        /// <summary>
        /// A lazy prefix followed by trailing digits, so "Level 10" splits into "Level " and 10,
        /// and "B1" into "B" and 1.
        /// </summary>
        private static readonly Regex Numbered  = new Regex(@"^(.*?)(\d+)$",        RegexOptions.Compiled);

        /// <summary>
        /// Zero-pads to the given width without truncating, so ("L", 3, 2) gives "L03" and ("L",
        /// 100, 2) gives "L100".
        /// </summary>
        private static string Mk(string p, int n, int w) => p + n.ToString(CultureInfo.InvariantCulture).PadLeft(w, '0');

        /// <summary>
        /// Rounds to two decimals with no trailing zeros in invariant culture: 3000 gives "3000"
        /// and 3000.456 gives "3000.46".
        /// </summary>
        internal static string Fmt(double v) => System.Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Adds a sign and thousands separators: 9200 gives "+9,200", -150 gives "−150", 0 gives
        /// "±0".
        /// </summary>
        private static string Signed(double v) => (v > 0 ? "+" : v < 0 ? "−" : "±") + System.Math.Abs(v).ToString("#,0.##", CultureInfo.InvariantCulture);

        private static double? Num(string s) => TryNum(s, out var v) ? v : (double?)null;

        /// <summary>
        /// Trims, accepts exponents, treats null as empty, and always uses invariant culture, so a
        /// comma decimal separator fails to parse.
        /// </summary>
        private static bool TryNum(string s, out double v) =>
            double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        // ---- session memory ----------------------------------------------
        private sealed class Snapshot
        {
            /// <summary>
            /// Keeps only new rows as raw text, plus option fields, so existing levels are always
            /// reloaded fresh from the model.
            /// </summary>
            public Snapshot(LevelGeneratorViewModel v)
            {
                _rows = v.Rows.Where(r => r.IsNew)
                        .Select(r => System.Tuple.Create(r.Name, r.Elevation, r.StrOffset, r.Create)).ToList();
                _quick = v._quickAdd; _strDef = v._strDefault; _pat = v._strPattern;
                _arch = v._archType; _str = v._strType; _ripple = v._ripple; _strOn = v._createStructural;
                _fp = v._floorPlans; _cp = v._ceilingPlans; _sp = v._structuralPlans;
            }
            /// <summary>
            /// Fields are written directly, skipping setters, so nothing validates
            /// mid-construction; the constructor sorts and validates afterwards.
            /// </summary>
            public void ApplyTo(LevelGeneratorViewModel v)
            {
                v._quickAdd = _quick; v._strDefault = _strDef; v._strPattern = _pat; v._ripple = _ripple; v._createStructural = _strOn;
                v._floorPlans = _fp; v._ceilingPlans = _cp; v._structuralPlans = _sp;
                // A saved level type comes back only if the current model still offers it.
                if (v.LevelTypes.Contains(_arch)) v._archType = _arch;
                if (v.LevelTypes.Contains(_str))  v._strType  = _str;
                // If any saved name is now taken, none of the saved rows are restored, though the
                // options above still are.
                if (_rows.Any(t => v.NameTaken(t.Item1))) return;
                // Restored rows are new again and keep their text, offset and tick exactly as
                // saved.
                foreach (var t in _rows) v.AddRow(new LevelRow(t.Item1, t.Item2, false, 0) { StrOffset = t.Item3, Create = t.Item4 });
            }
            private readonly List<System.Tuple<string, string, string, bool>> _rows;
            private readonly string _quick, _strDef, _pat, _arch, _str;
            private readonly bool _ripple, _strOn, _fp, _cp, _sp;
        }
    }
}
