/*
 * Builds the vial picker: buttons for a 6x8 small grid, an 8x12 big grid, four washing vials and
 * the home vial, each keyed in a two-way dictionary by an encoded position. While active, clicks
 * set GotoPosition on the shared TrayViewModel. Reactive subscriptions recolour buttons from
 * Position, GotoPosition and Type: dark orange for the current vial, green for the target, and
 * purple for positions above 10000. Type picks which grid is visible, and ToVialPosition turns a
 * tray-relative position into a dictionary key using the current Type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BidirectionalDict;
using ReactiveUI;

namespace AutosamplerControl {
    /// <summary>
    /// Interaction logic for VialView.xaml
    /// </summary>
    public partial class VialView : ReactiveUserControl<TrayViewModel> {
        public VialView() {
            InitializeComponent();

            // Keys are 10001-10048 for small, 20001-20096 for big, 5001-5004 for washing and 0 for
            // home; the reverse lookup turns a clicked button back into its key.
            var vialDictionary = new BiDictionary<int, Button>();
            // Small
            for (int row = 0; row < 6; row++) {
                for (int col = 0; col < 8; col++) {
                    // Only the first row has no top margin; later rows are spaced 5 apart.
                    var button = new Button
                                     {Width = 30, Height = 30, Margin = new Thickness(0, row == 0 ? 0 : 5, 5, 0)};
                    // Keys count row-major from 10001, e.g. row 1, col 2 gives 8 + 2 + 10001 =
                    // 10011.
                    vialDictionary.AddOrUpdate(row * 8 + col + 10001, button);
                    SmallGrid.Children.Add(button);
                    Grid.SetRow(button, row + 1);
                    Grid.SetColumn(button, col + 1);
                }
            }

            // Big
            for (int row = 0; row < 8; row++) {
                for (int col = 0; col < 12; col++) {
                    var button = new Button {Width = 30, Height = 30, Margin = new Thickness(0, 0, 5, 0)};
                    // Same scheme with 12 columns: row 2, col 3 gives 24 + 3 + 20001 = 20028.
                    vialDictionary.AddOrUpdate(row * 12 + col + 20001, button);
                    BigGrid.Children.Add(button);
                    Grid.SetRow(button, row + 1);
                    Grid.SetColumn(button, col + 1);
                }
            }

            for (int col = 0; col < 4; col++) {
                var button = new Button {
                    Width = 35,
                    Height = 35,
                    Margin = new Thickness(0, 0, 4, 0),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // Washing vials take keys 5001-5004 in grid row 1, columns 0-3.
                vialDictionary.AddOrUpdate(5001 + col, button);
                WashingVialGrid.Children.Add(button);
                Grid.SetRow(button, 1);
                Grid.SetColumn(button, col);
            }

            // HomeVial comes from the XAML and maps to position 0, which ToVialPosition passes
            // through unchanged.
            vialDictionary.AddOrUpdate(0, HomeVial);


            this.WhenActivated(disposer => {
                this.BindCommand(ViewModel, vm => vm.MoveCommand, view => view.GoButton).DisposeWith(disposer);

                // Set goto position
                Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
                               handler => {
                                   // One handler is attached to every button, HomeVial included.
                                   // The sender's key is taken modulo 10000, so small 10011 and
                                   // big 20011 both give 11, while washing 5001 and home 0 pass
                                   // through unchanged. A click on the vial already at Position is
                                   // ignored.
                                   foreach (KeyValuePair<int, Button> pair in vialDictionary)
                                       pair.Value.Click += handler;
                               },
                               handler => {
                                   foreach (KeyValuePair<int, Button> pair in vialDictionary)
                                       pair.Value.Click -= handler;
                               })
                          .Select(pattern => vialDictionary[(Button) pattern.Sender] % 10000)
                          .Where(gotoPosition => gotoPosition != ViewModel.Position)
                          .Subscribe(gotoPosition => ViewModel.GotoPosition = gotoPosition)
                          .DisposeWith(disposer);

                // Set Globals
                ViewModel.WhenAnyValue(vm => vm.Position, vm => vm.Type, (position, _) => position)
                         .Where(position => position < 10000)
                         .Select(
                              position =>
                                  ViewModel.WhenAnyValue(vm => vm.GotoPosition)
                                           .Where(gotoPosition => gotoPosition != position && gotoPosition != -1)
                                           .SelectMany(
                                               (gotoPosition, count) =>
                                                   count == 0
                                                       ? Observable.Repeat(gotoPosition, 2)
                                                       : Observable.Return(gotoPosition))
                                           .Buffer(2, 1))
                         .Switch()
                         .Subscribe(
                              gotoPositions => {
                                  // This runs only while Position is below 10000. Each change of
                                  // Position or Type restarts the GotoPosition watch via Switch,
                                  // which skips -1 and the current position. The first target is
                                  // repeated so that Buffer(2, 1) yields [g, g] at once and then
                                  // [old, new] pairs: the old target turns white and the new one
                                  // green.
                                  vialDictionary[ToVialPosition(gotoPositions[0])].Foreground = Brushes.White;
                                  vialDictionary[ToVialPosition(gotoPositions[1])].Foreground = Brushes.Green;
                              })
                         .DisposeWith(disposer);

                // Colours the current vial for positions below 10000. Repeating the first value
                // twice lets Buffer(2, 1) emit [p, p] straight away and then [previous, current]
                // pairs.
                ViewModel.WhenAnyValue(vm => vm.Position)
                         .Where(position => position < 10000)
                         .SelectMany((position, count) => count == 0 ? Observable.Repeat(position, 2) : Observable.Return(position))
                         .Buffer(2, 1)
                         .Subscribe(
                              positions => {
                                  // The previous vial goes back to white and the current one turns
                                  // dark orange; e.g. Position 11 with Type 1 colours button
                                  // 20011.
                                  vialDictionary[ToVialPosition(positions[0])].Foreground = Brushes.White;
                                  vialDictionary[ToVialPosition(positions[1])].Foreground = Brushes.DarkOrange;
                              })
                         .DisposeWith(disposer);

                // set local
                // A vial being moved to turns purple, and back to white once the position leaves
                // it for another vial.
                ViewModel.WhenAnyValue(vm => vm.Position)
                         .SelectMany((position, count) => count == 0 ? Observable.Repeat(position, 2) : Observable.Return(position))
                         .Buffer(2, 1)
                         .Subscribe(
                              positions => {
                                  // Positions above 10000 are reduced modulo 10000 and passed
                                  // through ToVialPosition, so the tray comes from the current
                                  // Type rather than the value's prefix. The previous vial is
                                  // cleared only when its slot differs from the new one, so a
                                  // repeated slot is not whitened.
                                  if (positions[0] > 10000 && positions[0] % 10000 != positions[1] % 10000)
                                      vialDictionary[ToVialPosition(positions[0] % 10000)].Foreground = Brushes.White;
                                  if (positions[1] > 10000)
                                      vialDictionary[ToVialPosition(positions[1] % 10000)].Foreground = Brushes.Purple;
                              })
                         .DisposeWith(disposer);

                // Type 0 shows the small grid and type 1 the big one; any other value leaves
                // visibility and colours untouched.
                ViewModel.WhenAnyValue(vm => vm.Type).Subscribe(type => {
                    if (type == 0) {
                        SmallGrid.Visibility = Visibility.Visible;
                        BigGrid.Visibility = Visibility.Hidden;
                        // Colours on the grid being hidden are reset, so that no highlights remain
                        // on it.
                        foreach (Button button in vialDictionary.Where(values => values.Key > 20000)
                                                                .Select(values => values.Value))
                            button.Foreground = Brushes.White;
                    }
                    else if (type == 1) {
                        SmallGrid.Visibility = Visibility.Hidden;
                        BigGrid.Visibility = Visibility.Visible;
                        foreach (Button button in vialDictionary.Where(values => values.Key > 10000 && values.Key < 20000)
                                                                .Select(values => values.Value))
                            button.Foreground = Brushes.White;
                    }
                })
                        .DisposeWith(disposer);

                // The needle warning is visible whenever the needle is not up.
                ViewModel.WhenAnyValue(vm => vm.NeedleUp)
                         .Subscribe(
                              needleUp => { NeedleWarningText.Visibility = needleUp ? Visibility.Collapsed : Visibility.Visible; })
                         .DisposeWith(disposer);

                // The whole control is disabled unless Status is Ready.
                this.OneWayBind(ViewModel, vm => vm.Status, view => view.IsEnabled, status => status == AutosamplerStatus.Ready)
                        .DisposeWith(disposer);

                // On deactivation every button is reset to white, so highlights do not carry over
                // into the next activation.
                disposer.Add(
                    Disposable.Create(() => {
                                           foreach (Button button in vialDictionary.Select(pair => pair.Value))
                                               button.Foreground = Brushes.White;
                                       }));
            });
        }

        /// <summary>
        /// Maps a tray-relative position to a dictionary key. Home 0 and washing positions above
        /// 5000 are returned as they are. Other positions are offset by 10000 for Type 0 or 20000
        /// for Type 1, e.g. 11 becomes 10011 or 20011, and any other Type throws.
        /// </summary>
        int ToVialPosition(int position) {
            if (position == 0 || position > 5000)
                return position;

            switch (ViewModel.Type) {
                case 0:
                    return position + 10000;
                case 1:
                    return position + 20000;
                default:
                    throw new ArgumentOutOfRangeException("Type");
            }
        }
    }
}
