/*
 * View model for a dialog that lays out a rectangular set of lettered and numbered grid lines from
 * spacing strings, an origin, a rotation angle and overhangs. Most input setters call Validate
 * when their value changes. Validate re-parses every input, sets the per-field error flags and
 * status texts, builds the rotated GridLineSpec list, decides CanCreate, then raises a change for
 * all properties and GeometryChanged. The commands set PendingAction and raise RequestClose.
 * Create also stores a clone in a static field, so the next instance starts from the same inputs.
 * LoadExisting switches to editing grids that already exist, keyed by id, so names those grids
 * still hold are not reported as conflicts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace TalvoLix.GridGenerator;

public sealed class GridGeneratorViewModel : INotifyPropertyChanged
{
    // Module-scope memory of the last entered values
    private static GridGeneratorViewModel? _last;
    /// <summary>
    /// Grid names already in the model, compared case-insensitively. A generated name found here is
    /// an error unless it belongs to a loaded grid that still maps to a line.
    /// </summary>
    private readonly HashSet<string> _existingNames;
    /// <summary>
    /// Each command sets this before raising RequestClose, so a handler of that event can tell
    /// which button closed the dialog.
    /// </summary>
    public DialogAction PendingAction { get; set; }
    /// <summary>
    /// Raised with true by pick-point and create, and with false by cancel.
    /// </summary>
    public event Action<bool>? RequestClose;

    public string UnitSymbol { get; }
    public IReadOnlyList<GridTypeChoice> GridTypes { get; }

    private GridTypeChoice? _selectedGridType;
    public GridTypeChoice? SelectedGridType
    {
        get => _selectedGridType;
        set { if (Set(ref _selectedGridType, value)) Validate(); }
    }

    // Dimension (optional)
    public IReadOnlyList<DimensionTypeChoice> DimensionTypes { get; private set; } = System.Array.Empty<DimensionTypeChoice>();

    private DimensionTypeChoice? _selectedDimensionType;
    public DimensionTypeChoice? SelectedDimensionType
    {
        get => _selectedDimensionType;
        set => Set(ref _selectedDimensionType, value);
    }

    private bool _createDimensions;
    public bool CreateDimensions
    {
        get => _createDimensions;
        set { if (Set(ref _createDimensions, value)) Validate(); }
    }

    private string _dimensionOffset = "1500";
    public string DimensionOffset
    {
        get => _dimensionOffset;
        set { if (Set(ref _dimensionOffset, value)) Validate(); }
    }

    public bool DimensionOffsetError { get; private set; }

    // Edit mode: the grids being replaced
    private readonly HashSet<long> _importedIds = new();
    /// <summary>
    /// Maps each loaded grid name to its id, case-insensitively. Validate uses it to tell a real
    /// model conflict from a name the edited grid already owns.
    /// </summary>
    private readonly Dictionary<string, long> _existingIdsByName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These lists are positional: the i-th id is paired with the i-th lettered line. Lines beyond
    /// the list length get no ExistingId.
    /// </summary>
    private List<long> _xIds = new();
    private List<long> _yIds = new();
    public bool IsEditingExisting => _importedIds.Count > 0;
    public int ExistingCount => _importedIds.Count;
    public IReadOnlyCollection<long> OriginalGridIds => _importedIds;
    /// <summary>
    /// Set by changes to origin, angle, spacing and overhang, and by picking a point. Cleared by
    /// LoadExisting. Name, label and step edits leave it untouched.
    /// </summary>
    public bool GeometryEdited { get; private set; }

    public ICommand PickPointCommand { get; }
    public ICommand CreateCommand { get; }
    public ICommand CancelCommand { get; }

    // Geometry: origin
    private string _originX = "0";
    public string OriginX
    {
        get => _originX;
        // A typed origin clears WasPicked because the value no longer comes from a picked point.
        set { if (Set(ref _originX, value)) { GeometryEdited = true; WasPicked = false; Validate(); } }
    }

    private string _originY = "0";
    public string OriginY
    {
        get => _originY;
        set { if (Set(ref _originY, value)) { GeometryEdited = true; WasPicked = false; Validate(); } }
    }

    // Rotation (degrees)
    private string _angle = "0";
    public string Angle
    {
        get => _angle;
        set
        {
            if (Set(ref _angle, value))
            {
                // AngleSlider is derived from _angle, so its change must be raised here by hand.
                GeometryEdited = true; Validate(); OnPropertyChanged(nameof(AngleSlider));
            }
        }
    }

    public double AngleSlider
    {
        get
        {
            // A non-numeric angle puts the slider at 0. An angle of 270 shows the slider at 180
            // while the text stays 270.
            if (!TryNum(_angle, out var a)) return 0.0;
            return System.Math.Max(-180.0, System.Math.Min(180.0, a));   // clamp for the slider
        }
        // Rounds to a whole degree, so 45.6 becomes "46". It goes through the Angle setter, so
        // validation runs.
        set => Angle = System.Math.Round(value).ToString(CultureInfo.InvariantCulture);   // dragging sets the textbox
    }

    // Lettered grids
    private string _xSpacing = "6000*5";
    public string XSpacing
    {
        get => _xSpacing;
        set { if (Set(ref _xSpacing, value)) { GeometryEdited = true; Validate(); } }
    }

    /// <summary>
    /// When blank, names come from the label and step sequence. Otherwise this is a comma list
    /// whose length must equal the grid count.
    /// </summary>
    private string _xNames = "";
    public string XNames
    {
        get => _xNames;
        set { if (Set(ref _xNames, value)) Validate(); }
    }

    private string _xLabel = "A";
    public string XLabel
    {
        get => _xLabel;
        set { if (Set(ref _xLabel, value)) Validate(); }
    }

    private string _xStep = "1";
    public string XStep
    {
        get => _xStep;
        set { if (Set(ref _xStep, value)) Validate(); }
    }

    private string _xOverhang = "2000";
    public string XOverhang
    {
        get => _xOverhang;
        set { if (Set(ref _xOverhang, value)) { GeometryEdited = true; Validate(); } }
    }

    /// <summary>
    /// Passed to LabelSequence.Build for the lettered sequence only. The numbered sequence always
    /// gets false.
    /// </summary>
    private bool _skipIO = true;
    public bool SkipIO
    {
        get => _skipIO;
        set { if (Set(ref _skipIO, value)) Validate(); }
    }

    // Numbered grids
    private string _ySpacing = "5000*3";
    public string YSpacing
    {
        get => _ySpacing;
        set { if (Set(ref _ySpacing, value)) { GeometryEdited = true; Validate(); } }
    }

    private string _yNames = "";
    public string YNames
    {
        get => _yNames;
        set { if (Set(ref _yNames, value)) Validate(); }
    }

    private string _yLabel = "1";
    public string YLabel
    {
        get => _yLabel;
        set { if (Set(ref _yLabel, value)) Validate(); }
    }

    private string _yStep = "1";
    public string YStep
    {
        get => _yStep;
        set { if (Set(ref _yStep, value)) Validate(); }
    }

    private string _yOverhang = "2000";
    public string YOverhang
    {
        get => _yOverhang;
        set { if (Set(ref _yOverhang, value)) { GeometryEdited = true; Validate(); } }
    }

    public GridGeneratorViewModel(string unitSymbol, IEnumerable<string> existingGridNames,
                                  IEnumerable<GridTypeChoice>? gridTypes = null)
    {
        // A null unit falls back to "mm", which also makes StatExtents show metres.
        UnitSymbol = unitSymbol ?? "mm";
        _existingNames = new HashSet<string>(existingGridNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

        var types = (gridTypes ?? Enumerable.Empty<GridTypeChoice>()).ToList();
        // With no types supplied, one entry with Id 0 is added, so SelectedGridType is set and
        // does not block CanCreate.
        if (types.Count == 0)
            types.Add(new GridTypeChoice { Id = 0, Name = "Project default" });
        GridTypes = types;
        SelectedGridType = GridTypes.FirstOrDefault();

        // Carry manual inputs over from the previous dialog use
        if (_last != null) CopyInputsFrom(_last);

        PickPointCommand = new RelayCommand(_ =>
        {
            PendingAction = DialogAction.PickPoint;
            RequestClose?.Invoke(true);
        });

        CreateCommand = new RelayCommand(_ =>
        {
            PendingAction = DialogAction.Create;
            // The clone is taken from the live instance, so the next dialog's constructor copies
            // these inputs through CopyInputsFrom; names and ids are cloned too but only the fields
            // listed there are read back. Its events are cleared, so it holds no dialog's handlers.
            _last = (GridGeneratorViewModel)MemberwiseClone();
            _last.RequestClose = null; _last.PropertyChanged = null; _last.GeometryChanged = null;
            RequestClose?.Invoke(true);
        }, _ => CanCreate);

        CancelCommand = new RelayCommand(_ =>
        {
            PendingAction = DialogAction.None;
            RequestClose?.Invoke(false);
        });

        // Validate already ran when SelectedGridType was set, before the copied inputs existed.
        // This run makes the outputs reflect them.
        Validate();
    }

    // Placement/style
    private bool _wasPicked;
    public bool WasPicked
    {
        get => _wasPicked;
        private set => Set(ref _wasPicked, value);
    }

    /// <summary>
    /// The origin fields are written directly because the OriginX and OriginY setters would clear
    /// WasPicked. The changes are then raised by hand before WasPicked is set to true.
    /// </summary>
    public void SetPickedPoint(double x, double y)
    {
        _originX = x.ToString(CultureInfo.InvariantCulture);
        _originY = y.ToString(CultureInfo.InvariantCulture);
        GeometryEdited = true;
        OnPropertyChanged(nameof(OriginX));
        OnPropertyChanged(nameof(OriginY));
        WasPicked = true;
        Validate();
    }

    public void LoadExisting(ExistingGridLayout layout)
    {
        // Fields are written directly so Validate runs only once, at the end. Num trims doubles,
        // so 1234.5000001 becomes "1234.5".
        _originX = Num(layout.OriginX); _originY = Num(layout.OriginY); _angle = Num(layout.Angle);
        _xSpacing = layout.XSpacing; _ySpacing = layout.YSpacing;
        _xOverhang = Num(layout.XOverhang); _yOverhang = Num(layout.YOverhang);
        _xNames = string.Join(", ", layout.XNames);
        _yNames = string.Join(", ", layout.YNames);
        // The labels take the first loaded names, so a blanked names list generates a sequence
        // starting where the loaded one did.
        _xLabel = layout.XNames.FirstOrDefault() ?? "A";
        _yLabel = layout.YNames.FirstOrDefault() ?? "1";

        _xIds = layout.XIds.ToList(); _yIds = layout.YIds.ToList();
        _importedIds.Clear();
        foreach (var id in _xIds.Concat(_yIds)) _importedIds.Add(id);

        _existingIdsByName.Clear();
        // Indexes the name lists by id position, so the layout must hold a name for every id.
        for (int i = 0; i < _xIds.Count; i++) _existingIdsByName[layout.XNames[i]] = _xIds[i];
        for (int i = 0; i < _yIds.Count; i++) _existingIdsByName[layout.YNames[i]] = _yIds[i];

        // Falls back to the first type when the layout's TypeId is not in GridTypes.
        SelectedGridType = GridTypes.FirstOrDefault(t => t.Id == layout.TypeId) ?? GridTypes.FirstOrDefault();

        // Cleared after loading so the loaded values themselves do not count as geometry edits.
        GeometryEdited = false;
        Validate();
    }

    /// <summary>
    /// Rounds to 6 decimals, and the format drops trailing zeros: 0.1234567 gives "0.123457" and
    /// 2.0 gives "2".
    /// </summary>
    private static string Num(double v) => System.Math.Round(v, 6).ToString("0.######", CultureInfo.InvariantCulture);

    // ---- validated outputs ----
    public bool OriginXError { get; private set; }
    public bool OriginYError { get; private set; }
    public bool AngleError { get; private set; }
    public string? PlacementError { get; private set; }

    public bool XSpacingError { get; private set; }
    public bool XLabelError { get; private set; }
    public bool XStepError { get; private set; }
    public bool XOverhangError { get; private set; }
    public bool XStatusIsError { get; private set; }
    public string? XStatus { get; private set; }
    public string? XRange { get; private set; }

    public bool YSpacingError { get; private set; }
    public bool YLabelError { get; private set; }
    public bool YStepError { get; private set; }
    public bool YOverhangError { get; private set; }
    public bool YStatusIsError { get; private set; }
    public string? YStatus { get; private set; }
    public string? YRange { get; private set; }

    public string? StatGrids { get; private set; }
    public string? StatExtents { get; private set; }
    public string? StatRotation { get; private set; }

    public bool CanCreate { get; private set; }
    public string? CreateLabel { get; private set; }

    // Resolved geometry
    public IReadOnlyList<GridLineSpec> Lines { get; private set; } = new List<GridLineSpec>();
    public double OriginXValue { get; private set; }
    public double OriginYValue { get; private set; }
    public double AngleRadians { get; private set; }

    public event System.EventHandler? GeometryChanged;

    private void Validate()
    {
        OriginXError = !TryNum(_originX, out var x);
        OriginYError = !TryNum(_originY, out var y);
        // Both ends are inclusive, so −360 and 360 pass.
        AngleError = !TryNum(_angle, out var a) || a < -360 || a > 360;
        PlacementError = OriginXError || OriginYError ? "Origin must be a number"
                       : AngleError ? "Rotation must be between −360° and 360°"
                       : "";

        var xSegs = SpacingParser.Parse(_xSpacing, out string? xSpaceErr);
        var ySegs = SpacingParser.Parse(_ySpacing, out string? ySpaceErr);
        XSpacingError = xSpaceErr != null;
        YSpacingError = ySpaceErr != null;
        // The grid count is segments plus one, or 0 when the spacing string fails to parse.
        int xCount = XSpacingError ? 0 : xSegs.Count + 1;
        int yCount = YSpacingError ? 0 : ySegs.Count + 1;
        // Cumulative positions start at 0. Segments [6000, 6000] give [0, 6000, 12000], so the
        // total is 12000.
        var xArr = Cumulative(xSegs);
        var yArr = Cumulative(ySegs);
        double xTotal = xArr.Count > 0 ? xArr[^1] : 0;
        double yTotal = yArr.Count > 0 ? yArr[^1] : 0;

        // Sequences built from the inputs (independent of label/step validity).
        var xNames = NamesOrSequence(_xNames, _xLabel, _xStep, xCount, _skipIO, out var xErr, out var xStepErr);
        var yNames = NamesOrSequence(_yNames, _yLabel, _yStep, yCount, false, out var yErr, out var yStepErr);
        XLabelError = xErr != null && !xStepErr;
        XStepError = xErr != null && xStepErr;
        YLabelError = yErr != null && !yStepErr;
        YStepError = yErr != null && yStepErr;

        string? crossName = null, existingXName = null, existingYName = null;
        // Only the first xCount and yCount loaded ids still map to lines. With A, B, C, D loaded
        // and now three grids named A, B, D, the fourth id (D) is inactive, so D is flagged as
        // existing.
        var activeIds = new HashSet<long>(_xIds.Take(xCount).Concat(_yIds.Take(yCount)));
        if (xErr == null || yErr == null)
        {
            var xLetters = new HashSet<string>(xNames, StringComparer.OrdinalIgnoreCase);
            crossName = xErr == null && yErr == null
                ? yNames.FirstOrDefault(xLetters.Contains)   // cross-conflict, only meaningful when both sequences pass their intrinsic checks
                : null;
            existingXName = xErr == null
                ? xNames.Where(_existingNames.Contains).FirstOrDefault(name => !_existingIdsByName.TryGetValue(name, out var id) || !activeIds.Contains(id))
                : null;
            existingYName = yErr == null
                ? yNames.Where(_existingNames.Contains).FirstOrDefault(name => !_existingIdsByName.TryGetValue(name, out var id) || !activeIds.Contains(id))
                : null;
        }
        // Conflicts are flagged on the label field even when the names came from the explicit
        // names list.
        if (crossName != null) YLabelError = true;
        if (existingXName != null) XLabelError = true;
        if (existingYName != null) YLabelError = true;

        XOverhangError = !TryNum(_xOverhang, out var xo) || xo < 0;
        YOverhangError = !TryNum(_yOverhang, out var yo) || yo < 0;
        DimensionOffsetError = !TryNum(_dimensionOffset, out var dimOff) || dimOff < 0;

        // Messages are chosen in priority order: spacing, names, model conflict, overhang, then
        // the success summary. The IsError flag is derived from the ✓ prefix, so the success text
        // must keep it.
        XStatus = xSpaceErr != null ? xSpaceErr
                : xErr != null ? xErr
                : existingXName != null ? $"Grid “{existingXName}” already exists in the model"
                : XOverhangError ? "Overhang must be 0 or more"
                : FormattableString.Invariant($"✓ {xCount} grids · {xSegs.Count} bays · {xTotal:N0} {UnitSymbol} overall");
        XStatusIsError = !XStatus.StartsWith("✓");

        YStatus = ySpaceErr != null ? ySpaceErr
                : yErr != null ? yErr
                : crossName != null ? $"Label “{crossName}” is already used by a lettered grid"
                : existingYName != null ? $"Grid “{existingYName}” already exists in the model"
                : YOverhangError ? "Overhang must be 0 or more"
                : FormattableString.Invariant($"✓ {yCount} grids · {ySegs.Count} bays · {yTotal:N0} {UnitSymbol} overall");
        YStatusIsError = !YStatus.StartsWith("✓");

        // Shows "first – last", a single name, or an em dash when the names have errors or are
        // empty.
        XRange = Span(xErr == null ? xNames : null);
        YRange = Span(yErr == null ? yNames : null);

        if (XOverhangError) xo = 0;
        if (YOverhangError) yo = 0;

        // An invalid angle previews the grid unrotated.
        var ang = (AngleError ? 0 : a) * System.Math.PI / 180.0;
        double c = System.Math.Cos(ang), s = System.Math.Sin(ang);

        var lines = new List<GridLineSpec>();

        // Lettered grids run along the Y direction (drawn vertically).
        for (int i = 0; !XStatusIsError && i < xArr.Count; i++)
        {
            var line = Make(xNames[i], true, xArr[i],     -xo, xArr[i],     yTotal + xo, c, s);
            if (i < _xIds.Count) line.ExistingId = _xIds[i];
            lines.Add(line);
        }

        // Numbered grids run along the X direction (drawn horizontally).
        for (int j = 0; !YStatusIsError && j < yArr.Count; j++)
        {
            // Numbered lines start past the far end at xTotal + yo and end at −yo, so each
            // overhangs both outer lettered lines.
            var line = Make(yNames[j], false, xTotal + yo, yArr[j],     -yo,  yArr[j], c, s);
            if (j < _yIds.Count) line.ExistingId = _yIds[j];
            lines.Add(line);
        }

        Lines = lines;
        // Lines stay in local coordinates. The origin is exposed separately and is not added to
        // them.
        OriginXValue = OriginXError ? 0 : x;
        OriginYValue = OriginYError ? 0 : y;
        AngleRadians = ang;

        int total = xCount + yCount;
        StatGrids = $"{xCount} + {yCount} = {total}";
        // For millimetres the extents are shown in metres with one decimal, so 30000 gives "30.0".
        StatExtents = UnitSymbol == "mm"
            ? FormattableString.Invariant($"{xTotal / 1000.0:0.0} × {yTotal / 1000.0:0.0} m")
            : FormattableString.Invariant($"{xTotal:N0} × {yTotal:N0} {UnitSymbol}");
        StatRotation = FormattableString.Invariant($"{(AngleError ? 0 : a)}°");

        // PlacementError is the empty string when origin and angle are valid. Dimension type and
        // offset only matter when CreateDimensions is on.
        CanCreate = total > 0 && SelectedGridType != null
                    && (!CreateDimensions || (SelectedDimensionType != null && !DimensionOffsetError))
                    && PlacementError is { Length: 0 } && !XStatusIsError && !YStatusIsError;
        CreateLabel = CanCreate ? (IsEditingExisting ? "Apply grid changes" : $"Create {total} grids")
                                : "Fix errors to continue";

        // An empty property name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);   // refresh every binding
        CommandManager.InvalidateRequerySuggested();
        // Raised after every validation, whether or not the lines actually changed.
        GeometryChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Selects the first type. Validate then runs because a null selection blocks Create while
    /// dimensions are enabled.
    /// </summary>
    public void SetDimensionTypes(IEnumerable<DimensionTypeChoice> types)
    {
        DimensionTypes = (types ?? Enumerable.Empty<DimensionTypeChoice>()).ToList();
        SelectedDimensionType = DimensionTypes.FirstOrDefault();
        OnPropertyChanged(nameof(DimensionTypes));
        Validate();
    }
    public double DimensionOffsetValue
        => TryNum(_dimensionOffset, out var v) ? v : 0.0;

    static List<string> NamesOrSequence(string names, string first, string step, int count, bool skipIO,
                                        out string? error, out bool isStepError)
    {
        // Blank names delegate to LabelSequence.Build. Otherwise the names are split on commas and
        // trimmed, then checked for count, 1–128 characters, and case-insensitive uniqueness. The
        // list is returned even on error, so callers must check error before using it. "A, B,,C"
        // with a count of 4 fails on the empty name.
        if (string.IsNullOrWhiteSpace(names))
            return LabelSequence.Build(first, step, count, skipIO, out error, out isStepError);

        isStepError = false;
        var list = names.Split(',').Select(s => s.Trim()).ToList();
        error = list.Count != count ? $"Enter exactly {count} grid names, separated by commas"
              : list.Any(s => s.Length == 0 || s.Length > 128) ? "Grid names must contain 1–128 characters"
              : list.Distinct(StringComparer.OrdinalIgnoreCase).Count() != list.Count ? "Grid names must be unique"
              : null;
        return list;
    }

    // ---- helpers ----
    static GridLineSpec Make(string name, bool lettered, double x0, double y0, double x1, double y1,
                             double c, double s) => new()
    {   // rotate about the local origin (0,0)
        Name = name, IsLettered = lettered,
        X0 = x0 * c - y0 * s, Y0 = x0 * s + y0 * c,
        X1 = x1 * c - y1 * s, Y1 = x1 * s + y1 * c,
    };

    /// <summary>
    /// Null segments yield just [0], a single grid position.
    /// </summary>
    static List<double> Cumulative(List<double> segs)
    {
        var r = new List<double> { 0 };
        if (segs != null) foreach (var v in segs) r.Add(r[^1] + v);
        return r;
    }

    static string Span(List<string>? l)
        => l == null || l.Count == 0 ? "—" : l.Count == 1 ? l[0] : $"{l[0]} – {l[^1]}";

    /// <summary>
    /// Uses the invariant culture with Float style, so "1e3" parses but "1,500" fails. NaN,
    /// infinities and magnitudes above 1e100 are rejected.
    /// </summary>
    static bool TryNum(string? s, out double v)
        => double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
           && !double.IsNaN(v) && !double.IsInfinity(v) && System.Math.Abs(v) <= 1e100;

    /// <summary>
    /// Copies typed inputs only. Name lists, ids and the grid type are left as they are.
    /// </summary>
    private void CopyInputsFrom(GridGeneratorViewModel o)
    {
        _originX = o._originX; _originY = o._originY; _angle = o._angle;
        _xSpacing = o._xSpacing; _xLabel = o._xLabel; _xStep = o._xStep;
        _xOverhang = o._xOverhang; _skipIO = o._skipIO;
        _ySpacing = o._ySpacing; _yLabel = o._yLabel; _yStep = o._yStep;
        _yOverhang = o._yOverhang;
        _createDimensions = o._createDimensions;
        _dimensionOffset = o._dimensionOffset;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
    /// <summary>
    /// Returns false when the value is unchanged, which lets setters skip Validate and avoids
    /// redundant notifications.
    /// </summary>
    bool Set<T>(ref T field, T value, [CallerMemberName] string? n = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value; OnPropertyChanged(n); return true;
    }
}
/// <summary>
/// CanExecuteChanged forwards to CommandManager.RequerySuggested, so Validate's
/// InvalidateRequerySuggested makes WPF re-query CanCreate.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _run;
    private readonly Func<object?, bool>? _can;
    public RelayCommand(Action<object?> run, Func<object?, bool>? can = null) { _run = run; _can = can; }
    public bool CanExecute(object? p) => _can == null || _can(p);
    public void Execute(object? p) => _run(p);
    public event System.EventHandler? CanExecuteChanged { add => CommandManager.RequerySuggested += value; remove => CommandManager.RequerySuggested -= value; }
}
