/*
 * Wires the main window's code-behind to a ShellViewModel taken from the app's service container,
 * and keeps the sidebar shown or hidden to match the view model's HasAnyPads. On load it sets up
 * the sidebar, starts the OTP tick service and then awaits the view model's initialisation. Tree
 * clicks pass the chosen SidebarNode to the view model. Double-tapping a node starts an inline
 * rename, which Enter or losing focus commits and Escape cancels. Sidebar widths the user sets by
 * dragging are saved to SettingsStore.PaneWidth.
 */
using System.ComponentModel;
using Eldalia.WinUI.Services;
using Eldalia.WinUI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Input;

namespace Eldalia.WinUI.Views
{
    public sealed partial class ShellView : UserControl
    {
        public ShellView()
        {
            this.InitializeComponent();
            this.ViewModel = App.Services.GetRequiredService<ShellViewModel>();
            // The tree gets its items from ViewModel.Categories, so the constructor must resolve
            // ViewModel before this line.
            PadTree.ItemsSource = ViewModel.Categories;
            // Subscribed for the whole life of the view, so the sidebar appears or collapses
            // whenever the view model raises HasAnyPads.
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        public ShellViewModel ViewModel { get; }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Visibility is applied before the tick service starts and before InitializeAsync, so
            // the sidebar reflects HasAnyPads as it stands at load.
            UpdateSidebarVisibility();
            App.Services.GetRequiredService<OtpTickService>().Start();
            await ViewModel.InitializeAsync();
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ShellViewModel.HasAnyPads))
            {
                UpdateSidebarVisibility();
            }
        }

        private void UpdateSidebarVisibility()
        {
            var hasPads = ViewModel.HasAnyPads;
            SidebarRoot.Visibility = hasPads ? Visibility.Visible : Visibility.Collapsed;
            PaneSplitter.Visibility = hasPads ? Visibility.Visible : Visibility.Collapsed;
            // A shown sidebar has a 220-pixel floor and takes the stored width. With PaneWidth 300
            // the column is 300 wide. Without pads, both the floor and the width are 0, so the
            // column takes no space.
            SidebarColumn.MinWidth = hasPads ? 220 : 0;
            SidebarColumn.Width = hasPads
                ? new GridLength(SettingsStore.PaneWidth)
                : new GridLength(0);
        }

        private void OnSidebarSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Requiring IsLoaded skips sizes reported during the first layout. Requiring a
            // positive width stops a collapsed sidebar's 0 from overwriting the saved width.
            if (IsLoaded && e.NewSize.Width > 0)
            {
                SettingsStore.PaneWidth = e.NewSize.Width;
            }
        }

        private void OnTreeItemInvoked(TreeView sender, TreeViewItemInvokedEventArgs args)
        {
            ViewModel.SelectNode(args.InvokedItem as SidebarNode);
        }

        private void OnNodeDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            if (sender is FrameworkElement element
                && element.DataContext is SidebarNode node)
            {
                node.BeginEdit();
            }
        }

        private void OnEditKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                Commit(textBox);
                e.Handled = true;
            }
            else if (e.Key == Windows.System.VirtualKey.Escape)
            {
                // Escape commits the node's current Title rather than the typed text, which
                // discards the edit.
                if (textBox.DataContext is SidebarNode node)
                {
                    node.CommitEdit(node.Title);
                    e.Handled = true;
                }
            }
        }

        private void OnEditLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                Commit(textBox);
            }
        }

        private static void Commit(TextBox textBox)
        {
            // The IsEditing check means a LostFocus after Enter or Escape commits nothing more
            // once the node has left editing.
            if (textBox.DataContext is SidebarNode node && node.IsEditing)
            {
                node.CommitEdit(textBox.Text);
            }
        }
    }
}
