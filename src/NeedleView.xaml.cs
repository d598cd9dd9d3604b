namespace AutosamplerControl
{
  using System;
  using System.Reactive;
  using System.Reactive.Disposables;
  using System.Reactive.Linq;
  using System.Reactive.Threading.Tasks;
  using System.Threading.Tasks;
  using System.Windows;
  using System.Windows.Controls;
  using AutosamplerControl.ControlExtensions;
  using Nito.AsyncEx;
  using ReactiveUI;
  using ReactiveUI.Fody.Helpers;
  using TAlex.WPF.Controls;

  /// <summary>
  /// Interaction logic for NeedleView.xaml.
  /// </summary>
  public partial class NeedleView : ReactiveUserControl<NeedleViewModel>
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="NeedleView"/> class.
    /// </summary>
    public NeedleView()
    {
      this.InitializeComponent();
      this.WhenActivated(disposer =>
      {
        // The display shows the position modulo 1000 with two decimals, so 7012.5 is shown as
        // "12.50 mm".
        this.OneWayBind(
          this.ViewModel,
          viewModel => viewModel.Position,
          view => view.PositionTextBlock.Text,
          position => $"{position % 1000:F2} mm").DisposeWith(disposer);

        // Focusing the manual box checks the Manual radio button, which in turn pushes the typed
        // value into GotoPosition.
        Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
            handler => this.ManualPositionBox.GotFocus += handler,
            handler => this.ManualPositionBox.GotFocus -= handler)
          .Subscribe(_ => this.ManualPosition.IsChecked = true)
          .DisposeWith(disposer);

        this.ViewModel.WhenAnyValue(x => x.Status)
          .Subscribe(status =>
          {
            // Radio buttons are only resynchronised once the device reports Ready, so they do not
            // jump while a move is in progress.
            if (status != AutosamplerStatus.Ready)
            {
              return;
            }

            // Positions above 7000 select Up, above 6000 or exactly 0 select Down; anything else
            // is shown as a manual height and copied into the box.
            if (this.ViewModel.Position > 7000)
            {
              this.UpPosition.IsChecked = true;
            }
            else if (this.ViewModel.Position > 6000 || this.ViewModel.Position == 0)
            {
              this.DownPosition.IsChecked = true;
            }
            else
            {
              this.ManualPosition.IsChecked = true;
              this.ManualPositionBox.Value = (decimal)this.ViewModel.Position;
            }
          })
          .DisposeWith(disposer);

        // Up maps to 50, Down to 0, Manual to the parsed box text (text that does not parse keeps
        // the target), and every text change in the box also updates GotoPosition while Manual is
        // in use.
        Observable.Merge(
          Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
              handler => this.UpPosition.Checked += handler,
              handler => this.UpPosition.Checked -= handler)
            .Select(_ => 50D),
          Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
              handler => this.DownPosition.Checked += handler,
              handler => this.DownPosition.Checked -= handler)
            .Select(_ => 0D),
          Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
              handler => this.ManualPosition.Checked += handler,
              handler => this.ManualPosition.Checked -= handler)
            .Select(_ => double.TryParse(this.ManualPositionBox.ContentText, out var position) ? position : this.ViewModel.GotoPosition),
          this.ManualPositionBox.TextChanged(false, true))
          .Subscribe(needlePosition => this.ViewModel.GotoPosition = needlePosition)
          .DisposeWith(disposer);

        this.BindCommand(this.ViewModel, vm => vm.GoCommand, view => view.GoButton)
          .DisposeWith(disposer);
        this.BindCommand(this.ViewModel, vm => vm.WashCommand, view => view.WashButton)
          .DisposeWith(disposer);

        // The whole panel is usable only while the device is Ready.
        this.OneWayBind(this.ViewModel, vm => vm.Status, view => view.IsEnabled, status => status == AutosamplerStatus.Ready)
          .DisposeWith(disposer);
      });
    }
  }

  /// <summary>
  /// View model for <see cref="NeedleView"/>.
  /// </summary>
  public class NeedleViewModel : ViewModelBase
  {
    private double gotoPosition;

    /// <summary>
    /// Initializes a new instance of the <see cref="NeedleViewModel"/> class.
    /// </summary>
    public NeedleViewModel()
    {
      // Negative readings are dropped, so Position keeps its last non-negative value.
      Interface.NeedlePosition
        .Where(needlePosition => needlePosition >= 0)
        .ToPropertyEx(this, x => x.Position, scheduler: RxApp.MainThreadScheduler);

      this.ManualMinimum = Interface.NeedleOffset;

      this.GoCommand = ReactiveCommand.CreateFromTask(
        async () =>
        {
          await Interface.MoveNeedle(this.GotoPosition);

          // After the move, the target is reset to the reported position so Go disables until a
          // new target is chosen.
          this.GotoPosition = this.Position;
        },
        this.WhenAnyValue(x => x.GotoPosition, x => x.Position)
          .CombineLatest(
            this.ManualMinimum.Task.ToObservable().ObserveOn(RxApp.MainThreadScheduler),
            (state, minimum) =>
            {
              var gotoPosition = state.Item1;
              var position = state.Item2;

              // Targets above 37 are allowed only while the reported position is below 7000.
              if (gotoPosition > 37)
              {
                return position < 7000;
              }
              else if (position > 6000 && position < 7000)
              {
                return gotoPosition > minimum;
              }
              else
              {
                // Otherwise Go stays disabled when the target is within 0.01 of the current
                // position.
                return !(Math.Abs(position - gotoPosition) < 0.01);
              }
            }));

      this.WashCommand = ReactiveCommand.CreateFromTask(async () => await Interface.WashNeedle());
    }

    /// <summary>
    /// Gets the position of the needle.
    /// </summary>
    [ObservableAsProperty]
    public double Position { get; }

    /// <summary>
    /// Gets or sets the current goto location.
    /// </summary>
    public double GotoPosition
    {
      get => this.gotoPosition;
      set => this.RaiseAndSetIfChanged(ref this.gotoPosition, value);
    }

    /// <summary>
    /// Gets the goto command.
    /// </summary>
    public ReactiveCommand<Unit, Unit> GoCommand { get; }

    /// <summary>
    /// Gets the wash command.
    /// </summary>
    public ReactiveCommand<Unit, Unit> WashCommand { get; }

    /// <summary>
    /// Gets the lazy task to wait for uitlisation of the needle height.
    /// </summary>
    public AsyncLazy<double> ManualMinimum { get; }
  }
}
