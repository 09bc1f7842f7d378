/*
 * A view model with a Message string that raises change notifications and a command that sets it
 * to a fixed text. RelayCommand wraps a parameterless Action, always reports that it can execute,
 * and runs the action on Execute, ignoring the parameter. RelayCommandBase also always reports
 * that it can execute, but its Execute has no body. Its OnCanExecuteChanged lets derived types
 * raise CanExecuteChanged.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Input;

namespace SmartNodeOps.ViewModels;
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        private string _message;

        public MainWindowViewModel()
        {
            Message = "Content for Tab!";
            UpdateMessageCommand = new RelayCommand(UpdateMessage);
        }

        public string Message
        {
            get => _message;
            set
            {
                // Assigning an equal string raises no PropertyChanged, so bound views refresh only
                // on a real change.
                if (_message != value)
                {
                    _message = value;
                    OnPropertyChanged(nameof(Message));
                }
            }
        }

        public ICommand UpdateMessageCommand { get; }

        public StringBuilder ResultStringBuilder { get; } = new StringBuilder();

        private void UpdateMessage()
        {
            Message = "Message Updated!";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // With no subscribers, nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class MainWindowViewModelBase
    {
        public event PropertyChangedEventHandler PropertyChanged;
    }
    internal partial class RelayCommand : ICommand
    {
        private readonly Action _updateMessage;

        public RelayCommand(Action updateMessage)
        {
            _updateMessage = updateMessage;
        }

        /// <summary>
        /// Exposes the same delegate that Execute calls.
        /// </summary>
        public Action UpdateMessage => _updateMessage;

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter)
        {
            return true;
        }

        public void Execute(object? parameter)
        {
            _updateMessage();
        }
    }

    public abstract class RelayCommandBase : ICommand
    {
        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter)
        {
            return true;
        }

        public void Execute(object? parameter)
        {
        }

        protected void OnCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
