/*
 * Turns five reset buttons into calls on the shared Interface and enables the panel only while
 * Status is Ready or Fault. Each binding is created in WhenActivated and disposed on deactivation.
 * ResetViewModel passes 10001 to the needle, valve and syringe moves. The vial reset may first
 * move the needle. Reset all runs Interface.Initialize.
 */
namespace AutosamplerControl
{
  using System;
  using ReactiveUI;
  using ReactiveUI.Fody.Helpers;
  using System.Reactive;
  using System.Reactive.Disposables;
  using System.Reactive.Linq;
  using System.Windows;
  using System.Windows.Controls;

  /// <summary>
  /// Interaction logic for ResetView.xaml.
  /// </summary>
  public partial class ResetView : ReactiveUserControl<ResetViewModel>
  {
    public ResetView()
    {
      this.InitializeComponent();
      this.WhenActivated(disposer =>
      {
        this.BindCommand(this.ViewModel, vm => vm.ResetAllCommand, view => view.ResetAllButton)
          .DisposeWith(disposer);
        this.BindCommand(this.ViewModel, vm => vm.ResetNeedleCommand, view => view.ResetNeedleButton)
          .DisposeWith(disposer);
        this.BindCommand(this.ViewModel, vm => vm.ResetSyringeCommand, view => view.ResetSyringeButton)
          .DisposeWith(disposer);
        this.BindCommand(this.ViewModel, vm => vm.ResetValveCommand, view => view.ResetValveButton)
          .DisposeWith(disposer);
        this.BindCommand(this.ViewModel, vm => vm.ResetVialCommand, view => view.ResetVialButton)
          .DisposeWith(disposer);

        // NeedleView enables only on Ready, but this panel also stays enabled on Fault, so the
        // reset buttons can still be pressed after a fault.
        this.OneWayBind(
          this.ViewModel,
          vm => vm.Status,
          view => view.IsEnabled,
          status => status == AutosamplerStatus.Ready || status == AutosamplerStatus.Fault)
          .DisposeWith(disposer);
      });
    }
  }

  public class ResetViewModel : ViewModelBase
  {
    /// <summary>
    /// Filled in the constructor from Interface.VialPosition; the vial reset reads it to decide
    /// whether the needle must move first.
    /// </summary>
    [ObservableAsProperty]
    public int VialPosition { get; }

    public ReactiveCommand<Unit, Unit> ResetVialCommand { get; set; }

    public ReactiveCommand<Unit, Unit> ResetNeedleCommand { get; set; }

    public ReactiveCommand<Unit, Unit> ResetValveCommand { get; set; }

    public ReactiveCommand<Unit, Unit> ResetSyringeCommand { get; set; }

    public ReactiveCommand<Unit, Unit> ResetAllCommand { get; set; }

    public ResetViewModel()
    {
      Interface.VialPosition
        .ToPropertyEx(this, vm => vm.VialPosition);

      this.ResetNeedleCommand = ReactiveCommand.CreateFromTask(
        () => Interface.MoveNeedle(10001));

      this.ResetVialCommand = ReactiveCommand.CreateFromTask(
        async () =>
        {
          // When the vial is already at 0, the needle move is skipped. Otherwise the needle goes
          // to 50 (the value NeedleView's Up option sends), and the sequential awaits make the
          // vial move start only after that finishes.
          if (this.VialPosition != 0)
          {
            await Interface.MoveNeedle(50);
          }

          await Interface.MoveVial(0);
        });

      this.ResetValveCommand = ReactiveCommand.CreateFromTask(
        () => Interface.MoveValve(10001));

      this.ResetSyringeCommand = ReactiveCommand.CreateFromTask(
        () => Interface.MoveSyringe(10001));

      // Interface.Initialize is passed as a method group, so it must fit the task-returning
      // delegate that CreateFromTask expects.
      this.ResetAllCommand = ReactiveCommand.CreateFromTask(
        Interface.Initialize);
    }
  }
}
