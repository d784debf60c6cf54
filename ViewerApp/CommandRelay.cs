/*
 * Two ICommand adapters that log the command's name at debug level and run a given delegate. The
 * generic one passes on the command parameter, converting it to T when it is not already a T.
 * CanExecute depends only on whether a delegate was given.
 */
using System;
using System.Windows.Input;

namespace ViewerApp
{
    /// <summary>
    /// An ICommand that runs the given action; the name is logged when it runs.
    /// </summary>
    public class CommandRelay : ICommand
    {
        private static readonly Logger logger = new Logger("");
        private readonly Action _execute;
        private readonly string _name;

        /// <summary>
        /// Adding or removing handlers does nothing, because CanExecute cannot change after
        /// construction.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public CommandRelay(Action execute, string name)
        {
            _execute = execute;
            _name = name;
        }

        public bool CanExecute(object parameter) => _execute != null;

        public void Execute(object parameter)
        {
            logger.Debug("Executing command {0}", _name);
            _execute();
        }
    }

    /// <summary>
    /// An ICommand that runs the given action with the command parameter.
    /// </summary>
    public class CommandRelay<T> : ICommand
    {
        private static readonly Logger logger = new Logger("");
        private readonly Action<T> _execute;
        private readonly string _name;

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public CommandRelay(Action<T> execute, string name)
        {
            _execute = execute;
            _name = name;
        }

        public bool CanExecute(object parameter) => _execute != null;

        public void Execute(object parameter)
        {
            logger.Debug("Executing command {0}", _name);
            // A parameter that is already a T is passed as is; anything else goes through
            // ConvertParameter.
            _execute(parameter is T value ? value : ConvertParameter(parameter));
        }

        /// <summary>
        /// Null gives default(T), for example 0 for int. A string for an enum T is parsed by member
        /// name, and Enum.Parse throws on an unknown name. Other values go through
        /// Convert.ChangeType with the invariant culture, so "1.5" becomes 1.5 whatever the user's
        /// locale, and failed conversions throw.
        /// </summary>
        private static T ConvertParameter(object parameter)
        {
            if (parameter == null)
            {
                return default(T);
            }
            if (typeof(T).IsEnum && parameter is string name)
            {
                return (T)Enum.Parse(typeof(T), name);
            }
            return (T)Convert.ChangeType(parameter, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
