/*
 * ICommand that converts each command parameter to T, caches that conversion per parameter object,
 * and passes it to the execute and canExecute delegates. Construction starts a loop that raises
 * CanExecuteChanged about every 100 ms, so bound controls keep re-querying CanExecute.
 */
using System.Windows.Input;

namespace Caldarix.MathEditor.Commands
{
    internal class MyCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;
        private IDictionary<object, T> _parsedValuesDictionary = new Dictionary<object, T>(50);



        public MyCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
            CanExecuteTimer();
        }

        /// <summary>
        /// Each pass raises the event, awaits the delay and calls itself; the inner call returns at
        /// its own await, so the stack does not grow.
        /// </summary>
        async void CanExecuteTimer()
        {
            CanExecuteChanged?.Invoke(this, new EventArgs());
#pragma warning disable RS0030
            await Task.Delay(100);
#pragma warning restore RS0030
            CanExecuteTimer();
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // Null skips conversion and passes default(T); with no canExecute delegate the answer
            // is false.
            if (parameter == null) 
                return _canExecute?.Invoke(default(T)) ?? false;


            if (!_parsedValuesDictionary.TryGetValue(parameter, out var x))
            {
                // Enum types are parsed by name, so a string parameter "Share" becomes
                // ActionType.Share; other types are cast directly.
                x = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), parameter.ToString()) : (T)parameter;

                _parsedValuesDictionary[parameter] = x;
            }

            return _canExecute?.Invoke(x) ?? false;
        }

        public void Execute(object parameter)
        {
            if (parameter == null)
            {
                _execute?.Invoke(default(T));
                return;
            }

            if (!_parsedValuesDictionary.TryGetValue(parameter, out var x))
            {
                x = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), parameter.ToString()) : (T)parameter;
                _parsedValuesDictionary[parameter] = x;
            }



            _execute?.Invoke(x);
        }
    }
}
