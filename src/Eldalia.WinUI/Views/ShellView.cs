/*
 * Wires the main window's code-behind to a ShellViewModel taken from the app's service container,
 * and keeps the sidebar shown or hidden to match the view model's HasAnyPads. On load it sets up
 * the sidebar, starts the OTP tick service and then awaits the view model's initialisation. Tree
 * clicks pass the chosen SidebarNode to the view model. Double-tapping a node starts an inline
 * rename, which Enter or losing focus commits and Escape cancels. Sidebar widths the user sets by
 * dragging are saved to SettingsStore.PaneWidth.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Eldalia.WinUI.Views
{
    public sealed partial class ShellView : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        public ShellView()
        {
            this.InitializeComponent();
            this.ViewModel = App.Services.GetRequiredService<global::Eldalia.WinUI.ViewModels.ShellViewModel>();
            // The tree gets its items from ViewModel.Categories, so the constructor must resolve
            // ViewModel before this line.
            PadTree.ItemsSource = ViewModel.Categories;
            // Subscribed for the whole life of the view, so the sidebar appears or collapses
            // whenever the view model raises HasAnyPads.
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        public global::Eldalia.WinUI.ViewModels.ShellViewModel ViewModel { get; }

        private async void OnLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Visibility is applied before the tick service starts and before InitializeAsync, so
            // the sidebar reflects HasAnyPads as it stands at load.
            UpdateSidebarVisibility();
            App.Services.GetRequiredService<global::Eldalia.WinUI.Services.OtpTickService>().Start();
            await ViewModel.InitializeAsync();
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(global::Eldalia.WinUI.ViewModels.ShellViewModel.HasAnyPads))
            {
                UpdateSidebarVisibility();
            }
        }

        private void UpdateSidebarVisibility()
        {
            var hasPads = ViewModel.HasAnyPads;
            SidebarRoot.Visibility = hasPads ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            PaneSplitter.Visibility = hasPads ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            // A shown sidebar has a 220-pixel floor and takes the stored width. With PaneWidth 300
            // the column is 300 wide. Without pads, both the floor and the width are 0, so the
            // column takes no space.
            SidebarColumn.MinWidth = hasPads ? 220 : 0;
            SidebarColumn.Width = hasPads
                ? new Microsoft.UI.Xaml.GridLength(global::Eldalia.WinUI.Services.SettingsStore.PaneWidth)
                : new Microsoft.UI.Xaml.GridLength(0);
        }

        private void OnSidebarSizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
        {
            // Requiring IsLoaded skips sizes reported during the first layout. Requiring a
            // positive width stops a collapsed sidebar's 0 from overwriting the saved width.
            if (IsLoaded && e.NewSize.Width > 0)
            {
                global::Eldalia.WinUI.Services.SettingsStore.PaneWidth = e.NewSize.Width;
            }
        }

        private void OnTreeItemInvoked(Microsoft.UI.Xaml.Controls.TreeView sender, Microsoft.UI.Xaml.Controls.TreeViewItemInvokedEventArgs args)
        {
            ViewModel.SelectNode(args.InvokedItem as global::Eldalia.WinUI.ViewModels.SidebarNode);
        }

        private void OnNodeDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
        {
            if (sender is Microsoft.UI.Xaml.FrameworkElement element
                && element.DataContext is global::Eldalia.WinUI.ViewModels.SidebarNode node)
            {
                node.BeginEdit();
            }
        }

        private void OnEditKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (sender is not Microsoft.UI.Xaml.Controls.TextBox textBox)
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
                if (textBox.DataContext is global::Eldalia.WinUI.ViewModels.SidebarNode node)
                {
                    node.CommitEdit(node.Title);
                    e.Handled = true;
                }
            }
        }

        private void OnEditLostFocus(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is Microsoft.UI.Xaml.Controls.TextBox textBox)
            {
                Commit(textBox);
            }
        }

        private static void Commit(Microsoft.UI.Xaml.Controls.TextBox textBox)
        {
            // The IsEditing check means a LostFocus after Enter or Escape commits nothing more
            // once the node has left editing.
            if (textBox.DataContext is global::Eldalia.WinUI.ViewModels.SidebarNode node && node.IsEditing)
            {
                node.CommitEdit(textBox.Text);
            }
        }
    }
}
