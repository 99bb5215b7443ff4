// Stand-in for the host's SDK (SDM.UI.Foundation): the UI base types and MVVM helpers the plug-in uses.
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace SDM.UI.Foundation
{
    public class ThemedUserControl : System.Windows.Controls.UserControl
    {
    }

    public static class AsyncUi
    {
        /// <summary>Starts the work without awaiting it; a fault is written to the trace under its name.</summary>
        public static async void FireAndForget(Func<Task> action, string name)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[{name}] {ex}");
            }
        }
    }
}

namespace SDM.UI.Foundation.Mvvm
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
            : this(_ => execute(), canExecute is null ? null : _ => canExecute())
        {
        }

        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => _execute(parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

namespace SDM.UI.Foundation.Abstractions
{
    public interface IRecipeEditorShellFactory
    {
        FrameworkElement CreateEditor();
    }

    /// <summary>A recipe editor the WPF host asks for views; nothing here calls it.</summary>
    public interface IRecipeEditorViewProvider;
}

namespace SDM.UI.Foundation.Settings
{
    using Microsoft.Extensions.DependencyInjection;
    using SDM.Equipment.Operation;

    /// <summary>A settings page member the host's machine settings show for one options type.</summary>
    public sealed record CompositeMachineMember(
        Type OptionsType, string CompositeId, string TitleKey, int Order, bool Visible,
        OperationMode SupportedOperationModes, IReadOnlyList<string> IndustryPackIds);

    public static class CompositeMachineMemberExtensions
    {
        public static IServiceCollection RegisterCompositeMachineMember<T>(this IServiceCollection services,
            string compositeId, string titleKey, int order, bool visible,
            OperationMode supportedOperationModes, string[] industryPackIds) where T : class =>
            services.AddSingleton(new CompositeMachineMember(typeof(T), compositeId, titleKey, order, visible,
                supportedOperationModes, industryPackIds));
    }
}
