/*
 * Backs the column rebar dialog with notifying properties for column size, main bars, stirrups,
 * spacing zones, dowels and display toggles, and computes the steel ratio, stirrup count and an
 * estimated weight from them. Most setters clamp their input, raise their own change and call
 * Changed, which re-raises every name in Derived and schedules at most one PreviewInvalidated per
 * dispatcher cycle. Changing the column size or Standard runs RecalcZones, which overwrites zone
 * lengths and spacings for every standard except Custom. The commands only raise events; the host
 * does the Revit work and receives a ColumnRebarSettings snapshot from ToSettings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrateRix.RebarStudio.UI.ColumnRebar;

public sealed class ColumnRebarViewModel : ObservableObject
{
    // ---- Column context (set by the host before showing the dialog) ----
    private double _width = 400, _depth = 600, _height = 3000;
    /// <summary>
    /// Changing any dimension re-runs RecalcZones, so for every standard except Custom the zone
    /// values the user typed are replaced.
    /// </summary>
    public double ColumnWidthMm { get => _width; set { if (Set(ref _width, value)) { RecalcZones(); Changed(); } } }
    public double ColumnDepthMm { get => _depth; set { if (Set(ref _depth, value)) { RecalcZones(); Changed(); } } }
    public double ColumnHeightMm
    {
        get => _height;
        set { if (Set(ref _height, value)) { RecalcZones(); Changed(); } }
    }
    /// <summary>
    /// No change notification here; only the dowel length inside EstimatedWeightKg reads this
    /// value.
    /// </summary>
    public double FootingDepthMm { get; set; } = 500;
    private int _selectedCount = 1;
    public int SelectedCount { get => _selectedCount; set { if (Set(ref _selectedCount, value)) Changed(); } }
    public ObservableCollection<BarTypeItem> BarTypes { get; } = new();
    public ObservableCollection<string> Presets { get; } = new() { "<In Session>" };
    private string _preset = "<In Session>";
    public int MemberModeIndex
    {
        get => _memberModeIndex;
        // Clamped to 0 or 1; the host maps 1 to a continuous member mode and any other value to
        // simple.
        set { if (Set(ref _memberModeIndex, System.Math.Clamp(value, 0, 1))) Changed(); }
    }
    public string ColumnCaption => $"{ColumnWidthMm:0} × {ColumnDepthMm:0} · H {ColumnHeightMm / 1000:0.00} m";
    public string SelectedPreset { get => _preset; set => Set(ref _preset, value); }

    // ---- Main bars ----
    private int _memberModeIndex;
    private BarTypeItem? _mainBar;
    public BarTypeItem? MainBar { get => _mainBar; set { if (Set(ref _mainBar, value)) Changed(); } }
    public IReadOnlyList<string> MainHookOptions { get; } = new[] { "None", "90°" };
    private string _topHook = "None", _botHook = "None";
    public string TopHook { get => _topHook; set { if (Set(ref _topHook, value)) Changed(); } }
    public string BottomHook { get => _botHook; set { if (Set(ref _botHook, value)) Changed(); } }
    private int _nx = 4, _ny = 2;
    /// <summary>
    /// At least 2 bars per X face for the corners, and 0 to 12 per Y face. The defaults 4 and 2
    /// give MainBarCount 2·4 + 2·2 = 12.
    /// </summary>
    public int BarsOnXFaces { get => _nx; set { if (Set(ref _nx, System.Math.Clamp(value, 2, 12))) Changed(); } }
    public int BarsOnYFaces { get => _ny; set { if (Set(ref _ny, System.Math.Clamp(value, 0, 12))) Changed(); } }

    // ---- Stirrups ----
    private StirrupShape _shape = StirrupShape.HoopYTies;
    /// <summary>
    /// StirrupShapeName is computed from the shape, so it has to be raised by hand here.
    /// </summary>
    public StirrupShape StirrupShape { get => _shape; set { if (Set(ref _shape, value)) { Raise(nameof(StirrupShapeName)); Changed(); } } }
    public string StirrupShapeName => StirrupShape switch { StirrupShape.HoopYTies => "Hoop + Y-ties", StirrupShape.HoopXYTies => "Hoop + X/Y ties", _ => "Perimeter hoop" };
    private BarTypeItem? _stBar;
    public BarTypeItem? StirrupBar { get => _stBar; set { if (Set(ref _stBar, value)) Changed(); } }
    public IReadOnlyList<string> StirrupHookOptions { get; } = new[] { "135° seismic", "90°", "None" };
    private string _hs = "135° seismic", _he = "135° seismic";
    /// <summary>
    /// These setters skip Changed because no derived property reads the stirrup hooks; they only
    /// reach ToSettings.
    /// </summary>
    public string StirrupHookStart { get => _hs; set => Set(ref _hs, value); }
    public string StirrupHookEnd { get => _he; set => Set(ref _he, value); }
    private double _cover = 40;
    /// <summary>
    /// Cover is kept between 15 and 100 mm.
    /// </summary>
    public double CoverMm { get => _cover; set { if (Set(ref _cover, System.Math.Clamp(value, 15, 100))) Changed(); } }

    // ---- Spacing zones ----
    private DistributionStandard _std = DistributionStandard.Dpt;
    public DistributionStandard Standard
    {
        get => _std;
        set { if (Set(ref _std, value)) { RecalcZones(); Changed(); } }
    }
    private bool _pct;
    /// <summary>
    /// The percent toggle only changes how zone lengths are shown and parsed; L1 and L3 stay stored
    /// in millimetres.
    /// </summary>
    public bool LengthInPercent { get => _pct; set { if (Set(ref _pct, value)) RaiseZones(); } }
    public bool IsCustom => Standard == DistributionStandard.Custom;
    public bool IsUniform => Standard == DistributionStandard.Uniform;
    public string LengthUnit => LengthInPercent ? "%" : "mm";
    private double _l1, _s1, _s2, _l3, _s3;
    public double L1
    {
        get => _l1;
        // Each end zone is capped at half the height as it stood when the value was set, so with
        // both at the cap L2 becomes 0. For example, H 3000 allows L1 up to 1500.
        set { if (Set(ref _l1, System.Math.Clamp(value, 0, ColumnHeightMm / 2))) { RaiseZones(); Changed(); } }
    }
    public double L3
    {
        get => _l3;
        set { if (Set(ref _l3, System.Math.Clamp(value, 0, ColumnHeightMm / 2))) { RaiseZones(); Changed(); } }
    }
    /// <summary>
    /// Spacings are kept between 25 and 400 mm.
    /// </summary>
    public double S1 { get => _s1; set { if (Set(ref _s1, System.Math.Clamp(value, 25, 400))) { RaiseZones(); Changed(); } } }
    public double S2 { get => _s2; set { if (Set(ref _s2, System.Math.Clamp(value, 25, 400))) { RaiseZones(); Changed(); } } }
    public double S3 { get => _s3; set { if (Set(ref _s3, System.Math.Clamp(value, 25, 400))) { RaiseZones(); Changed(); } } }
    public double L2 => System.Math.Max(0, ColumnHeightMm - L1 - L3);
    /// <summary>
    /// In percent mode a length is shown relative to the height; for example, 500 of 3000 shows as
    /// "17".
    /// </summary>
    private string Fmt(double mm) => LengthInPercent ? (mm / ColumnHeightMm * 100).ToString("0") : mm.ToString("0");
    /// <summary>
    /// Text that does not parse leaves v at 0, so the zone is set to 0. In percent mode, "20" with
    /// H 3000 becomes 600 mm.
    /// </summary>
    private double Parse(string s)
    {
        double v; double.TryParse(s, out v);
        return LengthInPercent ? v / 100 * ColumnHeightMm : v;
    }
    public string L1Text { get => Fmt(L1); set => L1 = Parse(value); }
    /// <summary>
    /// With uniform spacing the middle zone stands for the whole height.
    /// </summary>
    public string L2Text => Fmt(IsUniform ? ColumnHeightMm : L2);
    public string L3Text { get => Fmt(L3); set => L3 = Parse(value); }
    /// <summary>
    /// Grid star widths follow the zone lengths with a minimum of 1, so an empty zone keeps a
    /// sliver. Uniform collapses the end zones to 0 and gives the middle one all the width.
    /// </summary>
    public GridLength Zone1Star => new(IsUniform ? 0 : System.Math.Max(L1, 1), GridUnitType.Star);
    public GridLength Zone2Star => new(IsUniform ? 1 : System.Math.Max(L2, 1), GridUnitType.Star);
    public GridLength Zone3Star => new(IsUniform ? 0 : System.Math.Max(L3, 1), GridUnitType.Star);
    private void RecalcZones()
    {
        // End zone length is the largest of width, depth, H/6 and 500, rounded up to 50 mm. For
        // example, 400×620 with H 3000 gives max(620, 500) = 620 and then 650.
        double lz = System.Math.Max(System.Math.Max(ColumnDepthMm, ColumnWidthMm), System.Math.Max(ColumnHeightMm / 6, 500));
        lz = System.Math.Ceiling(lz / 50.0) * 50;
        switch (Standard)
        {
            // Values are written to the backing fields, skipping the setter clamps and Changed, so
            // every affected name is raised below.
            case DistributionStandard.Uniform: _l1 = 0; _l3 = 0; _s1 = _s3 = _s2 = 150; break;
            case DistributionStandard.Dpt: _l1 = _l3 = lz; _s1 = _s3 = 100; _s2 = 200; break;
            case DistributionStandard.Aci: _l1 = _l3 = lz; _s1 = _s3 = 100; _s2 = 150; break;
            default: break;   // Custom keeps user values
        }
        Raise(nameof(IsCustom));
        Raise(nameof(IsUniform));
        Raise(nameof(L1));
        Raise(nameof(L3));
        Raise(nameof(S1));
        Raise(nameof(S2));
        Raise(nameof(S3));
        // RecalcZones does not call Changed; every caller does that itself.
        RaiseZones();
    }
    private void RaiseZones()
    {
        foreach (string p in new[] { "L1Text", "L2Text", "L3Text", nameof(L2), nameof(LengthUnit), nameof(Zone1Star), nameof(Zone2Star), nameof(Zone3Star) })
        {
            Raise(p);
        }
    }
    /// <summary>
    /// Places stirrup levels from 50 mm up to H − 50 mm. Each step uses the spacing of the zone the
    /// current level lies in, with a floor of 25 mm and a cap of 1000 levels. For example, H 3000,
    /// L1 = L3 = 600 and S 100/200/100 gives 50…550 (6), 650…2250 (9) and 2450…2950 (6), so 21
    /// levels.
    /// </summary>
    public List<double> StirrupLevels()
    {
        List<double> lv = new List<double>();
        double z = 50, end = ColumnHeightMm - 50;
        while (z <= end && lv.Count < 1000)
        {
            lv.Add(z);
            // The zone is chosen from the current level, so the last level below a boundary still
            // steps with the lower zone's spacing.
            double s = IsUniform ? S2 : (z < L1 ? S1 : (z < ColumnHeightMm - L3 ? S2 : S3));
            z += System.Math.Max(s, 25);
        }
        return lv;
    }

    // ---- Dowels ----
    private bool _dowels = true;
    public bool CreateDowels { get => _dowels; set { if (Set(ref _dowels, value)) Changed(); } }
    private DowelShape _dShape = DowelShape.LBend;
    public DowelShape DowelShape { get => _dShape; set { if (Set(ref _dShape, value)) Changed(); } }
    private BarTypeItem? _dBar;
    public BarTypeItem? DowelBar { get => _dBar; set { if (Set(ref _dBar, value)) Changed(); } }
    private double _lap = 40;
    public double LapFactor { get => _lap; set { if (Set(ref _lap, System.Math.Clamp(value, 20, 80))) Changed(); } }
    /// <summary>
    /// Lap is the factor times the dowel diameter, rounded to 10 mm. For example, 40 × 20 gives 800
    /// and 40 × 12.7 = 508 gives 510. It is 0 when no dowel bar is chosen.
    /// </summary>
    public double LapLengthMm => System.Math.Round(LapFactor * (DowelBar?.DiameterMm ?? 0) / 10) * 10;

    // ---- Display ----
    private bool _showConcrete = true, _showMain = true, _showStir = true, _showDowel = true, _showFooting = true;
    public bool ShowConcrete { get => _showConcrete; set { if (Set(ref _showConcrete, value)) Changed(); } }
    public bool ShowMain { get => _showMain; set { if (Set(ref _showMain, value)) Changed(); } }
    public bool ShowStirrups { get => _showStir; set { if (Set(ref _showStir, value)) Changed(); } }
    public bool ShowDowels { get => _showDowel; set { if (Set(ref _showDowel, value)) Changed(); } }
    public bool ShowFooting { get => _showFooting; set { if (Set(ref _showFooting, value)) Changed(); } }

    // ---- Derived ----
    public int MainBarCount => 2 * BarsOnXFaces + 2 * BarsOnYFaces;
    public double SteelAreaMm2 => MainBarCount * (MainBar?.AreaMm2 ?? 0);
    /// <summary>
    /// Steel ratio as a percentage of the gross section. For example, 12 × Ø20 gives 3770 mm², and
    /// 3770 / (400 × 600) ≈ 1.57 %, which falls in the 1–4 % OK band.
    /// </summary>
    public double Rho => SteelAreaMm2 / (ColumnWidthMm * ColumnDepthMm) * 100;
    public bool RhoOk => Rho >= 1.0 && Rho <= 4.0;
    public string RhoText => $"{Rho:0.00} %";
    public string RhoNote => Rho < 1.0 ? "Below 1 % min" : (Rho > 4.0 ? "Congested" : "OK");
    /// <summary>
    /// Each read builds a new frozen brush.
    /// </summary>
    public Brush RhoForeground => Freeze(RhoOk ? new SolidColorBrush(Color.FromRgb(27, 122, 52)) : new SolidColorBrush(Color.FromRgb(181, 71, 8)));
    public Brush RhoBackground => Freeze(RhoOk ? new SolidColorBrush(Color.FromRgb(235, 247, 238)) : new SolidColorBrush(Color.FromRgb(254, 243, 230)));
    /// <summary>
    /// Each read re-runs StirrupLevels.
    /// </summary>
    public int StirrupCount => StirrupLevels().Count;
    public string SpacingText => IsUniform ? $"@{S2:0}" : $"@{S1:0} / {S2:0} / {S3:0}";
    public string MainSummary => $"{MainBarCount} × {MainBar?.Name}";
    public string SteelAreaText => $"As {SteelAreaMm2:#,0} mm²";
    public string StirrupSummary => $"{StirrupCount} sets";
    public string StirrupSub => StirrupBar?.Name + " · " + SpacingText;
    public string DowelSummary => CreateDowels ? $"{MainBarCount} × {DowelBar?.Name}" : "Off";
    public string DowelSub => CreateDowels ? $"{(DowelShape == DowelShape.LBend ? "L-bend" : "Straight")} · lap {LapLengthMm:0}" : "No dowels";
    public string LapLengthText => $"{LapLengthMm:0} mm";
    /// <summary>
    /// Returns 0 unless the main, stirrup and dowel bars are all chosen, even when dowels are off.
    /// One stirrup set is the hoop perimeter inside the cover plus one 20·d hook allowance, plus
    /// ties. Shapes with a numeric value of 1 or more add (nx − 2) ties across the depth, and
    /// HoopXYTies also adds ny ties across the width.
    /// </summary>
    public double EstimatedWeightKg
    {
        get
        {
            if (MainBar == null || StirrupBar == null || DowelBar == null)
            {
                return 0;
            }

            double stW = ColumnWidthMm - 2 * CoverMm - StirrupBar.DiameterMm;
            double stD = ColumnDepthMm - 2 * CoverMm - StirrupBar.DiameterMm;
            double hook = 20 * StirrupBar.DiameterMm;
            int levels = StirrupCount;
            double tieLen = ((int)StirrupShape >= 1 ? System.Math.Max(0, BarsOnXFaces - 2) * (stD + hook) : 0) + (StirrupShape == StirrupShape.HoopXYTies ? BarsOnYFaces * (stW + hook) : 0);
            double oneSet = 2 * (stW + stD) + hook + tieLen;
            double total = 0;
            // longitudinal: one resolved length of (storey height - 80) + anchor hooks
            double mainLen = ColumnHeightMm - 80 + (TopHook != "None" ? 12 * MainBar.DiameterMm : 0) + (BottomHook != "None" ? 12 * MainBar.DiameterMm : 0);
            total += MainBarCount * mainLen / 1000 * MainBar.MassKgPerM;
            total += levels * oneSet / 1000 * StirrupBar.MassKgPerM;
            if (CreateDowels)
            {
                // Dowel length is lap plus footing depth minus 75, plus 260 for an L-bend. For
                // example, lap 800 and footing 500 give 1225 straight or 1485 L-bent.
                double dowelLen = LapLengthMm + FootingDepthMm - 75 + (DowelShape == DowelShape.LBend ? 260 : 0);
                total += MainBarCount * dowelLen / 1000 * DowelBar.MassKgPerM;
            }

            return total;
        }
    }
    public string WeightText => $"{EstimatedWeightKg:0.0} kg";
    /// <summary>
    /// Weight per cubic metre of the gross concrete volume, with the dimensions converted from mm³
    /// to m³.
    /// </summary>
    public string WeightSub => $"{EstimatedWeightKg / (ColumnWidthMm * ColumnDepthMm * ColumnHeightMm / 1e9):0} kg/m³";
    /// <summary>
    /// Counts one set per main bar, one per stirrup level and, with dowels on, one per dowel.
    /// </summary>
    public string StatusText => $"Ready — {SelectedCount} column(s) selected. Press Apply to create {MainBarCount + StirrupCount + (CreateDowels ? MainBarCount : 0)} rebar sets.";

    // ---- Buttons ----
    public ICommand ApplyCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand PickColumnsCommand { get; }
    public event Action<ColumnRebarSettings>? ApplyRequested;
    public event Action? DeleteRequested;
    public event Action? PickColumnsRequested;
    public event Action? PreviewInvalidated;
    /// <summary>
    /// Changed re-raises every name in this list. A new derived property that is missing here
    /// leaves its bindings stale.
    /// </summary>
    private static readonly string[] Derived =
    {
        nameof(ColumnCaption), nameof(MainBarCount), nameof(SteelAreaMm2), nameof(Rho), nameof(RhoOk), nameof(RhoText), nameof(RhoNote),
        nameof(RhoForeground), nameof(RhoBackground), nameof(StirrupCount), nameof(SpacingText), nameof(MainSummary), nameof(SteelAreaText),
        nameof(StirrupSummary), nameof(StirrupSub), nameof(DowelSummary), nameof(DowelSub), nameof(LapLengthMm), nameof(LapLengthText),
        nameof(EstimatedWeightKg), nameof(WeightText), nameof(WeightSub), nameof(StatusText)
    };
    /// <summary>
    /// True while a preview redraw is queued but has not yet run.
    /// </summary>
    private bool _pending;
    public ColumnRebarViewModel(IEnumerable<BarTypeItem> barTypes)
    {
        foreach (BarTypeItem b in barTypes)
        {
            BarTypes.Add(b);
        }

        // The main bar defaults to the first type of 19 mm or more, and otherwise to the first
        // listed. With the host's ascending sort, the stirrup default is the thinnest bar. With no
        // bar types, all three stay null and Apply is disabled.
        _mainBar = BarTypes.FirstOrDefault(b => b.DiameterMm >= 19) ?? BarTypes.FirstOrDefault();
        _stBar = BarTypes.FirstOrDefault();
        _dBar = _mainBar;
        // Seeds the zone fields for the default Dpt standard before the dialog binds.
        RecalcZones();
        // Apply needs a main bar, a stirrup bar and at least one selected column; the dowel bar is
        // not checked.
        ApplyCommand = new RelayCommand(_ => ApplyRequested?.Invoke(ToSettings()), _ => MainBar != null && StirrupBar != null && SelectedCount > 0);
        DeleteCommand = new RelayCommand(_ => DeleteRequested?.Invoke(), _ => SelectedCount > 0);
        PickColumnsCommand = new RelayCommand(_ => PickColumnsRequested?.Invoke());
    }
    public ColumnRebarSettings ToSettings()
    {
        ColumnRebarSettings s = new ColumnRebarSettings
        {
            MemberModeIndex = MemberModeIndex,
            MainBar = MainBar,
            TopHook = TopHook,
            BottomHook = BottomHook,
            BarsOnXFaces = BarsOnXFaces,
            BarsOnYFaces = BarsOnYFaces,
            StirrupShape = StirrupShape,
            StirrupBar = StirrupBar,
            StirrupHookStart = StirrupHookStart,
            StirrupHookEnd = StirrupHookEnd,
            CoverMm = CoverMm,
            Standard = Standard,
            CreateDowels = CreateDowels,
            DowelShape = DowelShape,
            DowelBar = DowelBar,
            LapFactor = LapFactor,
            LapLengthMm = LapLengthMm
        };
        // Uniform spacing yields a single zone of the full height at S2; otherwise three zones are
        // listed, and L2 may be 0.
        if (IsUniform)
        {
            s.Zones.Add((ColumnHeightMm, S2));
        }
        else
        {
            s.Zones.Add((L1, S1));
            s.Zones.Add((L2, S2));
            s.Zones.Add((L3, S3));
        }

        return s;
    }
    private void Changed()
    {
        foreach (string p in Derived)
        {
            Raise(p);
        }
        // Coalesce the (expensive) plan-view redraw: at most one per dispatcher
        // cycle, at Background priority. Slider -> fields -> this never thrashes.
        if (_pending)
        {
            return;
        }

        // Application.Current can be null when WPF has no application object, so the current
        // thread's dispatcher is used instead.
        _pending = true;
        (Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher).BeginInvoke(
            DispatcherPriority.Background, (Action)(() =>
            {
                // Cleared before the event is raised, so a Changed fired by a handler queues
                // another redraw.
                _pending = false;
                PreviewInvalidated?.Invoke();
            }));
    }

    /// <summary>
    /// A frozen brush is read-only and can be shared across threads without change tracking.
    /// </summary>
    private static Brush Freeze(SolidColorBrush b) { b.Freeze(); return b; }
}
