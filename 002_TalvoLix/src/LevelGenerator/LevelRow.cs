/*
 * Represents one editable row of a level list: name, elevation, height and offset kept as text,
 * plus flags that validation fills in. Each public setter stores through Set and, when Set reports
 * a change, notifies Owner. Height edits call OnHeightEdited with this row, and other edits call
 * OnRowEdited. The silent setters update fields and raise change notifications without calling
 * Owner.
 */
using System;
using System.Windows;
using Autodesk.Revit.DB;
using WinForms = System.Windows.Forms;

namespace TalvoLix.LevelGenerator
{
    public sealed class LevelRow : ObservableBase
    {
        /// <summary>
        /// This is set after construction. While it is null, edits still change the row but trigger
        /// no revalidation.
        /// </summary>
        internal LevelGeneratorViewModel Owner;
        private string _name;
        private string _elevation;
        internal bool HasElevation;
        internal double ElevationValue;
        /// <summary>
        /// Height and offset start as empty strings rather than null.
        /// </summary>
        private string _height = "";
        private string _strOffset = "";
        /// <summary>
        /// New rows default to being created.
        /// </summary>
        private bool _create = true;

        public LevelRow(string name, string elevation, bool isExisting, long existingId = 0)
        {
            _name = name;
            _elevation = elevation;
            IsExisting = isExisting;
            ExistingId = existingId;
            // Snapshot of the constructor values. IsModifiedExisting compares the trimmed current
            // text against it, so an edit back to the original, or one differing only by spaces,
            // counts as unmodified.
            OriginalName = name;
            OriginalElevation = elevation;
        }

        /// <summary>Level che già esiste nel modello.</summary>
        public bool IsExisting { get; }

        /// <summary>Livello da creare ex novo.</summary>
        public bool IsNew => !IsExisting;

        /// <summary>ElementId Revit del livello esistente (0 se nuovo).</summary>
        public long ExistingId { get; }

        internal string OriginalName { get; }
        internal string OriginalElevation { get; }

        /// <summary>Esistente il cui nome o la cui quota differiscono dal valore originale.</summary>
        internal bool IsModifiedExisting =>
            IsExisting && (TrimmedName != (OriginalName ?? "").Trim()
                           || (_elevation ?? "").Trim() != (OriginalElevation ?? "").Trim());

        public string Name
        {
            get => _name;
            set { if (Set(ref _name, value)) Owner?.OnRowEdited(); }
        }

        public string Elevation
        {
            get => _elevation;
            set { if (Set(ref _elevation, value)) Owner?.OnRowEdited(); }
        }

        public string Height
        {
            get => _height;
            // Unlike the other setters, this passes the row itself, so Owner knows whose height
            // changed.
            set { if (Set(ref _height, value)) Owner?.OnHeightEdited(this); }
        }

        public string StrOffset
        {
            get => _strOffset;
            set { if (Set(ref _strOffset, value)) Owner?.OnRowEdited(); }
        }

        public bool Create
        {
            get => _create;
            set { if (Set(ref _create, value)) Owner?.OnRowEdited(); }
        }

        // ---- stati d'errore per riga (posizionati dalla validazione) ----
        public bool NameError { get; internal set; }
        public bool ElevationError { get; internal set; }
        public bool ElevationWarning { get; internal set; }
        public bool HeightError { get; internal set; }
        public bool StrOffsetError { get; internal set; }

        public bool HeightEditable { get; internal set; }
        /// <summary>Inverso di <see cref="HeightEditable"/>.</summary>
        public bool HeightReadOnly => !HeightEditable;

        public string Message { get; internal set; }

        public string StrPlaceholder { get; internal set; }

        /// <summary>
        /// A null name trims to an empty string.
        /// </summary>
        internal string TrimmedName => (_name ?? "").Trim();

        // Ricaricamento diretto dal modello SENZA disparare la re-validazione (evita riscritture).
        internal void SetElevationSilently(string v) { _elevation = v; Raise(nameof(Elevation)); }
        /// <summary>
        /// Unlike the other two silent setters, this skips the notification when the value is
        /// unchanged.
        /// </summary>
        internal void SetHeightSilently(string v) { if (_height != v) { _height = v; Raise(nameof(Height)); } }
        internal void SetNameSilently(string v) { _name = v; Raise(nameof(Name)); }
        /// <summary>
        /// An empty property name signals, by INotifyPropertyChanged convention, that every
        /// property may have changed.
        /// </summary>
        internal void RaiseAll() { Raise(string.Empty); }
    }
}
