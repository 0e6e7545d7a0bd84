// Stand-in for the host program's wizard pages and the UI services they use: the page base and its state, the view
// control, commands, the clock, translation, settings and help topics; only the members the plug-ins call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Client.Views
{
    public class TimelineEditorWizardState
    {
        /// <summary>The timeline the wizard edits; null when it adds one.</summary>
        public Timeline EditedTimeline { get; set; }

        /// <summary>The timelines added and updated, which the host saves when the wizard closes.</summary>
        public List<Timeline> AddedTimelines { get; } = new List<Timeline>();
        public List<Timeline> UpdatedTimelines { get; } = new List<Timeline>();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    /// <summary>One page of a wizard, bound to its view.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public virtual bool IsLastPage => false;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(this, result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : UserControl
    {
    }

    public enum MessageButtons
    {
        OK,
        Cancel
    }

    public static class WindowHost
    {
        /// <summary>Shows an error to the user; this stand-in logs it.</summary>
        public static void ShowError(Exception error)
        {
            if (error != null) ApplicationLog.WriteError(error);
        }
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private bool _canExecute;

        public DelegateCommand(Action execute) => _execute = execute;

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => _canExecute;
            set
            {
                _canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool ICommand.CanExecute(object parameter) => CanExecute;

        public void Execute(object parameter) => _execute();
    }

    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>Names of the help pages.</summary>
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = nameof(HelpAddExchangeTimeline);
        public const string HelpAddGoogleTimeline = nameof(HelpAddGoogleTimeline);
        public const string HelpAddOutlookTimeline = nameof(HelpAddOutlookTimeline);
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The host's texts; this stand-in has no translations and gives each key back.</summary>
    public class Translation : ITranslator
    {
        public static Translation Current { get; } = new Translation();

        public string this[string key] => key;

        public string GetTranslation(string key) => key;
    }
}

namespace Finkit.ManicTime.Common.Properties
{
    public class Settings
    {
        public static Settings Default { get; } = new Settings();

        /// <summary>The colour of a new timeline.</summary>
        public int NewTimelineRed { get; set; } = 106;
        public int NewTimelineGreen { get; set; } = 139;
        public int NewTimelineBlue { get; set; } = 220;
    }
}
