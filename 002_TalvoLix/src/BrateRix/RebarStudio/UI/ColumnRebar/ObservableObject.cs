/*
 * Minimal MVVM helpers. ObservableObject raises PropertyChanged under the caller's member name,
 * and Set writes a backing field only when the value differs, returning whether it did so setters
 * can chain side effects. RelayCommand wraps delegates and ties CanExecuteChanged to WPF's
 * RequerySuggested.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
namespace BrateRix.RebarStudio.UI.ColumnRebar
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void Raise([System.Runtime.CompilerServices.CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string n = null)
        {
            // Callers pass the clamped value, so setting BarsOnXFaces to 20 twice stores 12 once;
            // the second call returns false and triggers no Changed.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value; Raise(n); return true;
        }
    }
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _run; private readonly Func<object, bool> _can;
        public RelayCommand(Action<object> run, Func<object, bool> can = null) { _run = run; _can = can; }
        public bool CanExecute(object p) => _can?.Invoke(p) ?? true;
        public void Execute(object p) => _run(p);
        public event EventHandler CanExecuteChanged { add => System.Windows.Input.CommandManager.RequerySuggested += value; remove => System.Windows.Input.CommandManager.RequerySuggested -= value; }
    }
}
