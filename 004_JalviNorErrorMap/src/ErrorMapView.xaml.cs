/*
 * Hosts the error-map workspace. It creates its own view model and opens one docked document panel
 * for each map node the user selects in the tree. It closes a node's panel when that node leaves
 * one of the view model's three node collections. _nodePanels links each node to its panel and is
 * kept current from three places: selection adds entries, collection changes remove them, and user
 * panel closes remove them. Theme changes go to the label brush, every open node view and the
 * code-generation view, and new node views start in the last theme set. The representation tree
 * gets a fresh context menu on each right-click, but only while connected.
 */
using DevExpress.Mvvm;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Docking.Base;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalviNor.Controller;
using JalviNor.ErrorMap.Models;
using JalviNor.ErrorMap.ViewModels;
using JalviNor.ErrorMap.Views;

namespace JalviNor.ErrorMap
{
    public partial class ErrorMapView : UserControl
    {
        private readonly ErrorMapViewModel _viewModel;
        /// <summary>
        /// Links each opened node to its panel, so selecting the node again activates the existing
        /// panel instead of opening a second one.
        /// </summary>
        private readonly Dictionary<ErrorMapNodeBase, DocumentPanel> _nodePanels =
            new Dictionary<ErrorMapNodeBase, DocumentPanel>();
        /// <summary>
        /// Remembered so that panels opened later start in the theme last passed to SetTheme; it
        /// starts as Light.
        /// </summary>
        private string _currentTheme = ThemeService.Light;
        /// <summary>
        /// Guards the Loaded handler, which can run again if the control is reloaded, so the side
        /// panels are hidden only the first time.
        /// </summary>
        private bool _initialHideDone = false;

        public ErrorMapView()
        {
            InitializeComponent();

            // Unique names per view instance
            var inst = Guid.NewGuid().ToString("N").Substring(0, 8);
            DockManager.Name = "DockManager_" + inst;
            CodeGenLayoutPanel.Name = "CodeGenLP_" + inst;
            GlobalSettingsLayoutPanel.Name = "GlobalSettingsLP_" + inst;

            _viewModel = new ErrorMapViewModel();
            DataContext = _viewModel;

            // All three collections share one handler, which closes the panels of nodes that were
            // removed.
            _viewModel.Nodes1D.CollectionChanged += OnNodesCollectionChanged;
            _viewModel.Nodes2D.CollectionChanged += OnNodesCollectionChanged;
            _viewModel.Nodes25D.CollectionChanged += OnNodesCollectionChanged;

            // Closing vetoes the removal of the document group itself, and Closed keeps
            // _nodePanels current and restores the welcome panel.
            DockManager.DockItemClosing += OnDockItemClosing;
            DockManager.DockItemClosed += OnDockItemClosed;

            // Hide side panels once, after the view has loaded.
            Loaded += (s, e) =>
            {
                if (_initialHideDone) return;
                _initialHideDone = true;
                DockManager.DockController.Hide(CodeGenLayoutPanel);
                DockManager.DockController.Hide(GlobalSettingsLayoutPanel);
            };
        }

        public void SetTheme(string themeName)
        {
            // Null falls back to Light, and any name other than Dark gives the dark-grey label
            // colour below.
            _currentTheme = themeName ?? ThemeService.Light;

            Resources["LabelForeground"] = new SolidColorBrush(
                _currentTheme == ThemeService.Dark
                    ? Colors.White
                    : Color.FromRgb(0x44, 0x44, 0x44));

            // Only the three known node view types are themed; any other panel content is left
            // unchanged.
            foreach (KeyValuePair<ErrorMapNodeBase, DocumentPanel> kvp in _nodePanels)
            {
                if (kvp.Value.Content is ErrorMap1DView v1) v1.SetTheme(_currentTheme);
                else if (kvp.Value.Content is ErrorMap2DView v2) v2.SetTheme(_currentTheme);
                else if (kvp.Value.Content is ErrorMap25DView v25) v25.SetTheme(_currentTheme);
            }

            // CodeGenView may be null, in which case the call is skipped.
            CodeGenView?.SetTheme(_currentTheme);
        }

        /// <summary>
        /// Passes the connection details straight to the view model; the view keeps none of them.
        /// </summary>
        public void SetAcsManager(AcsManager manager, string ipAddress, int port)
            => _viewModel.SetAcsManager(manager, ipAddress, port);

        // ── Map tree selection → open panel ──────────────────────────── //

        private void OnTreeSelectionChanged(object sender,
            RoutedPropertyChangedEventArgs<object> e)
        {
            // Selections that are not ErrorMapNodeBase items are ignored.
            if (e.NewValue is ErrorMapNodeBase node)
            {
                _viewModel.SelectedNode = node;
                OpenOrActivateNodePanel(node);
            }
        }

        // ── Node document panels ──────────────────────────────────────── //

        private void OpenOrActivateNodePanel(ErrorMapNodeBase node)
        {
            // A node that is already open is only brought to the front.
            if (_nodePanels.TryGetValue(node, out DocumentPanel existing))
            {
                DockManager.Activate(existing);
                return;
            }

            FrameworkElement content;

            // The node's concrete view-model type picks the view, and any other node type opens no
            // panel.
            if (node is ErrorMap1DViewModel vm1d)
            {
                var view = new ErrorMap1DView { DataContext = vm1d };
                view.SetTheme(_currentTheme);
                content = view;
            }
            else if (node is ErrorMap2DViewModel vm2d)
            {
                var view = new ErrorMap2DView { DataContext = vm2d };
                view.SetTheme(_currentTheme);
                content = view;
            }
            else if (node is ErrorMap25DViewModel vm25d)
            {
                var view = new ErrorMap25DView { DataContext = vm25d };
                view.SetTheme(_currentTheme);
                content = view;
            }
            else return;

            var panel = new DocumentPanel
            {
                Caption = node.TreeLabel,
                Content = content
            };

            // Keeps the tab caption current when the node's label or display name changes.
            node.PropertyChanged += (s, pe) =>
            {
                if (pe.PropertyName == "TreeLabel" || pe.PropertyName == "DisplayName")
                    panel.Caption = node.TreeLabel;
            };

            NodeDocumentGroup.Items.Add(panel);
            DockManager.Activate(panel);
            // Registered after the panel is added, and the welcome panel closes as soon as a node
            // panel exists.
            _nodePanels[node] = panel;
            CloseWelcomePanelIfVisible();
        }

        private void OnNodesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only removals matter: added nodes get a panel when they are first selected, not when
            // they appear in the tree. A Reset (Clear on Connect or Load) names no old items, so
            // the panels whose node is no longer listed are closed.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                var listed = _viewModel.Nodes1D.Cast<ErrorMapNodeBase>().Concat(_viewModel.Nodes2D)
                    .Concat(_viewModel.Nodes25D).ToList();
                // ToList copies the keys first because CloseNodePanel removes entries from the
                // dictionary being enumerated.
                foreach (var node in _nodePanels.Keys.Except(listed).ToList())
                    CloseNodePanel(node);
                return;
            }
            // Add events carry no OldItems and end here; otherwise each node in OldItems has its
            // panel closed.
            if (e.OldItems == null) return;
            foreach (ErrorMapNodeBase node in e.OldItems)
                CloseNodePanel(node);
        }

        private void CloseNodePanel(ErrorMapNodeBase node)
        {
            // Nodes with no panel are ignored, so calling this twice for the same node does
            // nothing the second time.
            if (!_nodePanels.TryGetValue(node, out DocumentPanel panel)) return;
            _nodePanels.Remove(node);
            NodeDocumentGroup.Items.Remove(panel);
        }

        // ── Close protection ──────────────────────────────────────────── //

        private void OnDockItemClosing(object sender, ItemCancelEventArgs e)
        {
            // Only closing the group itself is cancelled, so single panels inside it can still
            // close.
            if (e.Item == NodeDocumentGroup)
                e.Cancel = true;
        }

        private void OnDockItemClosed(object sender, DockItemClosedEventArgs e)
        {
            // The welcome panel is not tracked in _nodePanels, so it is skipped here.
            if (!(e.Item is DocumentPanel closedPanel) || closedPanel == MapWelcomePanel) return;

            // Looks up the node by its panel; if none matches, FirstOrDefault yields a default
            // pair whose Key is null, and the check below skips it.
            var key = _nodePanels.FirstOrDefault(kvp => kvp.Value == closedPanel).Key;
            if (key != null) _nodePanels.Remove(key);

            // When the last node panel closes, the welcome panel is restored in its place.
            if (NodeDocumentGroup.Items.Count == 0)
                DockManager.DockController.Restore(MapWelcomePanel);
        }

        private void CloseWelcomePanelIfVisible()
        {
            // Closes the welcome panel only while it is still in the node group.
            if (NodeDocumentGroup.Items.Contains(MapWelcomePanel))
                DockManager.DockController.Close(MapWelcomePanel);
        }

        // ── Representation tree right-click → per-zone context menu ───── //

        private void OnRepTreePreviewMouseRightButtonDown(
            object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to its TreeViewItem, because the original source
            // can be an element inside the item.
            var item = GetRepTreeItem(e.OriginalSource as System.Windows.DependencyObject);
            if (item == null) return;

            object dataContext = item.DataContext;
            // Clearing the menu while disconnected, or on an item that is not a zone, keeps a menu
            // from an earlier click from being shown.
            if (dataContext == null || !_viewModel.IsConnected)
            {
                item.ContextMenu = null;
                return;
            }

            var repZone = dataContext as ErrorMapRepZoneItem;
            if (repZone == null) { item.ContextMenu = null; return; }

            // The right-clicked zone becomes the tree's selection before its menu opens.
            item.IsSelected = true;

            var menu = new ContextMenu();

            // A disabled header names the zone the commands act on, for example "Axis 2 · Zone 1".
            menu.Items.Add(new MenuItem
            {
                Header = string.Format("Axis {0}  ·  Zone {1}", repZone.AxisNumber, repZone.ZoneNumber),
                IsEnabled = false,
                FontWeight = FontWeights.SemiBold
            });
            menu.Items.Add(new Separator());

            // Each command receives the zone item as its parameter.
            menu.Items.Add(new MenuItem
            {
                Header = "ERRORUNMAP",
                Command = _viewModel.RepErrorUnmapCommand,
                CommandParameter = dataContext
            });
            menu.Items.Add(new MenuItem
            {
                Header = "ERRORMAPON",
                Command = _viewModel.RepErrorMapOnCommand,
                CommandParameter = dataContext
            });
            menu.Items.Add(new MenuItem
            {
                Header = "ERRORMAPOFF",
                Command = _viewModel.RepErrorMapOffCommand,
                CommandParameter = dataContext
            });

            item.ContextMenu = menu;
        }

        private static TreeViewItem GetRepTreeItem(
            System.Windows.DependencyObject source)
        {
            while (source != null)
            {
                // Returns the nearest TreeViewItem ancestor, or null once the walk passes the
                // visual root.
                if (source is TreeViewItem tvi) return tvi;
                source = System.Windows.Media.VisualTreeHelper.GetParent(source);
            }
            return null;
        }

        /// <summary>
        /// Forwards teardown to the view model.
        /// </summary>
        public void Cleanup()
            => _viewModel.Cleanup();
    }
}
