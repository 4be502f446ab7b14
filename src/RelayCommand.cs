/*
 * Wraps a run delegate and an optional can-run predicate as an ICommand. CommandManager triggers
 * its re-evaluation, so enablement refreshes on WPF's requery.
 */
using System;
using System.Windows.Input;

namespace BelleVel.Launcher
{
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _run; private readonly Func<object, bool> _can;
        public RelayCommand(Action<object> run, Func<object, bool> can = null) { _run = run; _can = can; }
        /// <summary>
        /// With no predicate given, the command is always enabled.
        /// </summary>
        public bool CanExecute(object p) => _can == null || _can(p);
        public void Execute(object p) => _run(p);
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
