/*
 * Keeps three lists of error-map nodes (1D, 2D and 2.5D) for one controller connection. It loads
 * them from, and saves them to, a per-connection entry in ErrorMapConfigService, and it pushes the
 * controller manager and the shared global settings into every node. Each change to a list
 * re-checks axis/zone overlaps, re-syncs the code-generation view model and rebuilds two merged
 * lists for display. Controller commands send ERRORUNMAP, ERRORMAPON or ERRORMAPOFF transactions
 * and then re-run #ERRORMAPREP, whose text reply is parsed into axis and zone items. SetAcsManager
 * has to run first: save and reload return early while no IP address is set, and controller
 * commands return early without a connected manager.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using DevExpress.Mvvm;
using DevExpress.Xpf.Core;
using JalviNor.Controller;
using JalviNor.ErrorMap.Models;
using JalviNor.ErrorMap.Services;
#endregion
namespace JalviNor.ErrorMap.ViewModels
{
    public class ErrorMapViewModel : ViewModelBase
    {
        /// <summary>
        /// Null until SetAcsManager runs and null again after Cleanup; the Add methods hand it to a
        /// new node only when it is non-null.
        /// </summary>
        private AcsManager? _acsManager;
        /// <summary>
        /// Set together with _port by SetAcsManager and left untouched by Cleanup. SaveAllToConfig
        /// and ReloadFromConfig use the pair as the key of the per-connection config.
        /// </summary>
        private string? _ipAddress;
        private int _port;
        private bool _isConnected;

        /// <summary>
        /// Tracks SetAcsManager (true) and Cleanup (false) only, not the manager's own IsConnected.
        /// The controller methods check that separately.
        /// </summary>
        public bool IsConnected { get => _isConnected; private set => SetProperty(ref _isConnected, value, () => IsConnected); }

        public ObservableCollection<ErrorMap1DViewModel> Nodes1D { get; } = new();
        public ObservableCollection<ErrorMap2DViewModel> Nodes2D { get; } = new();
        public ObservableCollection<ErrorMap25DViewModel> Nodes25D { get; } = new();

        private ErrorMapNodeBase? _selectedNode;
        public ErrorMapNodeBase? SelectedNode { get => _selectedNode; set => SetProperty(ref _selectedNode, value, () => SelectedNode); }

        private string _zoneConflictWarning = string.Empty;
        /// <summary>
        /// HasZoneConflict is raised only when SetProperty reports an actual change, so setting the
        /// same warning twice raises nothing.
        /// </summary>
        public string ZoneConflictWarning { get => _zoneConflictWarning; private set { if (SetProperty(ref _zoneConflictWarning, value, () => ZoneConflictWarning)) RaisePropertyChanged(nameof(HasZoneConflict)); } }
        public bool HasZoneConflict => !string.IsNullOrEmpty(_zoneConflictWarning);

        /// <summary>
        /// These strings must match the case labels in AddNodeByType exactly; any other selection
        /// falls to the message box in its default branch.
        /// </summary>
        public IReadOnlyList<string> NodeTypeItems { get; } = new[] { "1D Map", "2D Map", "2.5D Map" };

        private string _selectedAddNodeType = "1D Map";
        public string SelectedAddNodeType { get => _selectedAddNodeType; set => SetProperty(ref _selectedAddNodeType, value, () => SelectedAddNodeType); }

        public ICommand AddNode1DCommand { get; private set; }
        public ICommand AddNode2DCommand { get; private set; }
        public ICommand AddNode25DCommand { get; private set; }
        public ICommand AddNodeCommand { get; private set; }
        public ICommand RemoveNodeCommand { get; private set; }
        public ICommand SaveConfigCommand { get; private set; }
        public ICommand LoadConfigCommand { get; private set; }
        public ICommand QueryErrorMapRepCommand { get; private set; }
        public ICommand AllErrorUnmapCommand { get; private set; }
        public ICommand RepErrorUnmapCommand { get; private set; }
        public ICommand RepErrorMapOnCommand { get; private set; }
        public ICommand RepErrorMapOffCommand { get; private set; }

        private ObservableCollection<ErrorMapRepAxisItem> _errorMapRepItems = new();
        /// <summary>
        /// ExecuteQueryErrorMapRep clears and refills this collection in place, so bindings keep
        /// the same instance.
        /// </summary>
        public ObservableCollection<ErrorMapRepAxisItem> ErrorMapRepItems { get => _errorMapRepItems; private set => SetProperty(ref _errorMapRepItems, value, () => ErrorMapRepItems); }

        /// <summary>
        /// Both merged lists are updated in place by RebuildCombinedCollections rather than
        /// replaced, so bound views see individual adds, moves and removes.
        /// </summary>
        public ObservableCollection<ErrorMapNodeBase> CombinedNodes1D { get; } = new();
        public ObservableCollection<ErrorMapNodeBase> CombinedNodes2D { get; } = new();

        /// <summary>
        /// Read from the service on every get; nothing is cached here, so after a reload it
        /// reflects whatever object the service now returns.
        /// </summary>
        public ErrorMapGlobalSettings GlobalSettings
            => ErrorMapConfigService.Instance.GetGlobalSettings();

        /// <summary>
        /// Writes go straight into the service's settings object and then push all settings to
        /// every node before raising this property. The equality check makes repeated writes of the
        /// same value do nothing. If the settings object raises its own PropertyChanged on the
        /// write, OnGlobalSettingsPropertyChanged applies the settings a second time.
        /// </summary>
        public int ParamDecimalPlaces
        {
            get => ErrorMapConfigService.Instance.GetGlobalSettings().ParamDecimalPlaces;
            set
            {
                if (ErrorMapConfigService.Instance.GetGlobalSettings().ParamDecimalPlaces == value) return;
                ErrorMapConfigService.Instance.GetGlobalSettings().ParamDecimalPlaces = value;
                ApplyGlobalSettings();
                RaisePropertyChanged(nameof(ParamDecimalPlaces));
            }
        }
        /// <summary>
        /// Follows the same write, apply and notify sequence as ParamDecimalPlaces.
        /// </summary>
        public int GridDecimalPlaces
        {
            get => ErrorMapConfigService.Instance.GetGlobalSettings().GridDecimalPlaces;
            set
            {
                if (ErrorMapConfigService.Instance.GetGlobalSettings().GridDecimalPlaces == value) return;
                ErrorMapConfigService.Instance.GetGlobalSettings().GridDecimalPlaces = value;
                ApplyGlobalSettings();
                RaisePropertyChanged(nameof(GridDecimalPlaces));
            }
        }
        /// <summary>
        /// Follows the same write, apply and notify sequence as ParamDecimalPlaces.
        /// </summary>
        public int StatusDecimalPlaces
        {
            get => ErrorMapConfigService.Instance.GetGlobalSettings().StatusDecimalPlaces;
            set
            {
                if (ErrorMapConfigService.Instance.GetGlobalSettings().StatusDecimalPlaces == value) return;
                ErrorMapConfigService.Instance.GetGlobalSettings().StatusDecimalPlaces = value;
                ApplyGlobalSettings();
                RaisePropertyChanged(nameof(StatusDecimalPlaces));
            }
        }

        /// <summary>
        /// This value reaches the 1D and 2D nodes; ApplyGlobalSettings of the 2.5D nodes takes no
        /// update interval.
        /// </summary>
        public int StatusUpdateIntervalMs
        {
            get => ErrorMapConfigService.Instance.GetGlobalSettings().StatusUpdateIntervalMs;
            set
            {
                if (ErrorMapConfigService.Instance.GetGlobalSettings().StatusUpdateIntervalMs == value) return;
                ErrorMapConfigService.Instance.GetGlobalSettings().StatusUpdateIntervalMs = value;
                ApplyGlobalSettings();
                RaisePropertyChanged(nameof(StatusUpdateIntervalMs));
            }
        }
        /// <summary>
        /// Follows the same write, apply and notify sequence as ParamDecimalPlaces; every node type
        /// receives this value.
        /// </summary>
        public int MaxAxisCount
        {
            get => ErrorMapConfigService.Instance.GetGlobalSettings().MaxAxisCount;
            set
            {
                if (ErrorMapConfigService.Instance.GetGlobalSettings().MaxAxisCount == value) return;
                ErrorMapConfigService.Instance.GetGlobalSettings().MaxAxisCount = value;
                ApplyGlobalSettings();
                RaisePropertyChanged(nameof(MaxAxisCount));
            }
        }

        /// <summary>
        /// Remembers which settings object holds the handler, so re-subscribing after a reload can
        /// detach it from the old object first. Without this, one change could be handled once per
        /// subscription.
        /// </summary>
        ErrorMapGlobalSettings? _subscribedSettings;

        private void SubscribeToGlobalSettings()
        {
            if (_subscribedSettings != null)
                _subscribedSettings.PropertyChanged -= OnGlobalSettingsPropertyChanged;
            _subscribedSettings = ErrorMapConfigService.Instance.GetGlobalSettings();
            _subscribedSettings.PropertyChanged += OnGlobalSettingsPropertyChanged;
        }

        /// <summary>
        /// The incoming property name is forwarded unchanged, so a settings property named like a
        /// property here (for example MaxAxisCount) also refreshes that binding.
        /// </summary>
        private void OnGlobalSettingsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            ApplyGlobalSettings();
            RaisePropertyChanged(e.PropertyName);
        }

        public ErrorMapViewModel()
        {
            AddNode1DCommand = new DelegateCommand(AddNode1D);
            AddNode2DCommand = new DelegateCommand(AddNode2D);
            AddNode25DCommand = new DelegateCommand(AddNode25D);
            AddNodeCommand = new DelegateCommand(AddNodeByType);
            // The CanExecute predicate rejects a null parameter, and RemoveNode also guards
            // against null.
            RemoveNodeCommand = new DelegateCommand<ErrorMapNodeBase>(RemoveNode, node => node != null);
            SaveConfigCommand = new DelegateCommand(SaveAllToConfig);
            LoadConfigCommand = new DelegateCommand(ReloadFromConfig);
            QueryErrorMapRepCommand = new DelegateCommand(ExecuteQueryErrorMapRep);
            AllErrorUnmapCommand = new DelegateCommand(ExecuteAllErrorUnmap);
            // All three report commands share RepCanExecute and differ only in the command word
            // sent to the controller.
            RepErrorUnmapCommand = new DelegateCommand<object>(item => RepExecuteCmd("ERRORUNMAP", item), RepCanExecute);
            RepErrorMapOnCommand = new DelegateCommand<object>(item => RepExecuteCmd("ERRORMAPON", item), RepCanExecute);
            RepErrorMapOffCommand = new DelegateCommand<object>(item => RepExecuteCmd("ERRORMAPOFF", item), RepCanExecute);

            // These handlers run on every add, remove, move and clear. That includes the Move
            // calls made by SortNodesByNumber and each Add during loading, so conflicts, code
            // generation and merged lists always follow the live lists.
            Nodes1D.CollectionChanged += (s, e) => { RefreshZoneConflicts(); SyncCodeGen(); RebuildCombinedCollections(); };
            Nodes2D.CollectionChanged += (s, e) => { RefreshZoneConflicts(); SyncCodeGen(); RebuildCombinedCollections(); };
            Nodes25D.CollectionChanged += (s, e) => { RefreshZoneConflicts(); SyncCodeGen(); RebuildCombinedCollections(); };

            SubscribeToGlobalSettings();
        }

        /// <summary>
        /// Receives the three node lists on every list change through SyncCodeGen, and receives the
        /// manager in SetAcsManager.
        /// </summary>
        public CodeGenerationViewModel CodeGenViewModel { get; } = new();

        /// <summary>
        /// The order matters. Old nodes are cleaned up first, the lists are rebuilt from the config
        /// for this address and port, and only then do the new nodes get the manager. Global
        /// settings are applied after that, and the report query runs last. IsConnected becomes
        /// true even when manager is null.
        /// </summary>
        public void SetAcsManager(AcsManager? manager, string ipAddress, int port)
        {
            _acsManager = manager;
            _ipAddress = ipAddress;
            _port = port;
            IsConnected = true;

            // Done before loading because LoadNodesFromConnectionConfig clears the lists, after
            // which the old nodes can no longer be reached for cleanup.
            foreach (var node in Nodes1D) node.Cleanup();
            foreach (var node in Nodes2D) node.Cleanup();
            foreach (var node in Nodes25D) node.Cleanup();

            var cfg = ErrorMapConfigService.Instance.GetOrCreate(ipAddress, port);
            LoadNodesFromConnectionConfig(cfg);

            // Nodes created by loading have no manager yet, so this pass is what connects them.
            foreach (var node in Nodes1D) node.SetAcsManager(manager, ipAddress, port);
            foreach (var node in Nodes2D) node.SetAcsManager(manager, ipAddress, port);
            foreach (var node in Nodes25D) node.SetAcsManager(manager, ipAddress, port);
            CodeGenViewModel.SetAcsManager(manager);
            ApplyGlobalSettings();
            // Returns without a query when the manager is null or reports itself not connected.
            ExecuteQueryErrorMapRep();
        }

        /// <summary>
        /// The nodes stay in their lists and _ipAddress/_port are kept, so save and reload still
        /// target the last connection. Only the manager reference is dropped.
        /// </summary>
        public void Cleanup()
        {
            foreach (var node in Nodes1D) node.Cleanup();
            foreach (var node in Nodes2D) node.Cleanup();
            foreach (var node in Nodes25D) node.Cleanup();
            CodeGenViewModel.Cleanup();
            _acsManager = null;
            IsConnected = false;
        }

        private void AddNode1D()
        {
            // Takes the lowest unused number for the prefix. With "1D Map #1" and "1D Map #3"
            // present, the new node is "1D Map #2", and the sort below places it between them.
            var node = new ErrorMap1DViewModel { DisplayName = $"1D Map #{NextAvailableNumber(Nodes1D, "1D Map #")}" };
            // _ipAddress is set in the same call as _acsManager, so it is non-null whenever the
            // manager is.
            if (_acsManager != null) node.SetAcsManager(_acsManager, _ipAddress!, _port);
            WireNodeEvents1D(node);
            Nodes1D.Add(node);
            SortNodesByNumber(Nodes1D, "1D Map #");
            // Selecting the new node happens after sorting, so the selection does not depend on
            // the node's final position.
            SelectedNode = node;
        }

        private void AddNode2D()
        {
            var node = new ErrorMap2DViewModel { DisplayName = $"2D Map #{NextAvailableNumber(Nodes2D, "2D Map #")}" };
            if (_acsManager != null) node.SetAcsManager(_acsManager, _ipAddress!, _port);
            WireNodeEvents2D(node);
            Nodes2D.Add(node);
            SortNodesByNumber(Nodes2D, "2D Map #");
            SelectedNode = node;
        }

        private void AddNode25D()
        {
            var node = new ErrorMap25DViewModel { DisplayName = $"2.5D Map #{NextAvailableNumber(Nodes25D, "2.5D Map #")}" };
            if (_acsManager != null) node.SetAcsManager(_acsManager, _ipAddress!, _port);
            WireNodeEvents25D(node);
            Nodes25D.Add(node);
            SortNodesByNumber(Nodes25D, "2.5D Map #");
            SelectedNode = node;
        }

        /// <summary>
        /// Dispatches on the combo selection; only the three strings in NodeTypeItems create a
        /// node.
        /// </summary>
        private void AddNodeByType()
        {
            switch (_selectedAddNodeType)
            {
                case "1D Map": AddNode1D(); break;
                case "2D Map": AddNode2D(); break;
                case "2.5D Map": AddNode25D(); break;
                default:
                    DXMessageBox.Show($"{_selectedAddNodeType}은 아직 지원되지 않습니다.", "미지원", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    break;
            }
        }

        /// <summary>
        /// Each node is cleaned up before it leaves its list. If it was selected, the selection
        /// falls back to the first 1D node, then the first 2D node, then the first 2.5D node, or
        /// null when all lists are empty.
        /// </summary>
        private void RemoveNode(ErrorMapNodeBase? node)
        {
            if (node == null) return;
            if (node is ErrorMap1DViewModel n1d) { n1d.Cleanup(); Nodes1D.Remove(n1d); }
            else if (node is ErrorMap2DViewModel n2d) { n2d.Cleanup(); Nodes2D.Remove(n2d); }
            else if (node is ErrorMap25DViewModel n25d) { n25d.Cleanup(); Nodes25D.Remove(n25d); }
            if (SelectedNode == node)
                SelectedNode = Nodes1D.FirstOrDefault() as ErrorMapNodeBase
                            ?? Nodes2D.FirstOrDefault() as ErrorMapNodeBase
                            ?? Nodes25D.FirstOrDefault() as ErrorMapNodeBase;
        }

        /// <summary>
        /// A name counts only if it starts with the prefix and the remainder parses as an int;
        /// other names are ignored. For the names "#1", "#3" and "Custom" under the right prefix,
        /// used is {1,3}, so the loop stops at candidate 2.
        /// </summary>
        private static int NextAvailableNumber(IEnumerable<ErrorMapNodeBase> nodes, string namePrefix)
        {
            var used = new HashSet<int>();
            foreach (var n in nodes)
            {
                var name = n.DisplayName;
                if (name.StartsWith(namePrefix) && int.TryParse(name.Substring(namePrefix.Length), out int num))
                    used.Add(num);
            }
            int candidate = 1;
            while (used.Contains(candidate)) candidate++;
            return candidate;
        }

        /// <summary>
        /// OrderBy is stable, so nodes without a parsable number keep their relative order and go
        /// to the end via int.MaxValue. Each out-of-place item is moved into its slot. For
        /// [#3,#1,#2]: Move(1,0) gives [#1,#3,#2], Move(2,1) gives [#1,#2,#3], and slot 2 is
        /// already correct. Each Move also fires the CollectionChanged handlers.
        /// </summary>
        private static void SortNodesByNumber<T>(ObservableCollection<T> nodes, string namePrefix)
            where T : ErrorMapNodeBase
        {
            var sorted = nodes.OrderBy(n =>
            {
                if (n.DisplayName.StartsWith(namePrefix) && int.TryParse(n.DisplayName.Substring(namePrefix.Length), out int num)) return num;
                return int.MaxValue;
            }).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                int oldIdx = nodes.IndexOf(sorted[i]);
                if (oldIdx != i) nodes.Move(oldIdx, i);
            }
        }

        /// <summary>
        /// The 2D merged list holds all 2D nodes first and then all 2.5D nodes, in their list
        /// order.
        /// </summary>
        private void RebuildCombinedCollections()
        {
            // CombinedNodes1D: 1D만 포함
            SyncCollection(CombinedNodes1D, Nodes1D.Cast<ErrorMapNodeBase>());
            // CombinedNodes2D: 2D → 2.5D 순서로 병합
            SyncCollection(CombinedNodes2D, Nodes2D.Cast<ErrorMapNodeBase>().Concat(Nodes25D.Cast<ErrorMapNodeBase>()));
        }

        /// <summary>
        /// Reconciles the target list with the source by removing and moving instead of clearing,
        /// so unchanged items stay in place for bound views.
        /// </summary>
        private static void SyncCollection(ObservableCollection<ErrorMapNodeBase> combined, IEnumerable<ErrorMapNodeBase> source)
        {
            // The source is copied once so that Contains and indexing below work on a fixed
            // snapshot.
            var src = source.ToList();
            // Remove stale items
            for (int i = combined.Count - 1; i >= 0; i--)
                if (!src.Contains(combined[i])) combined.RemoveAt(i);
            // Ensure items are in source order
            for (int i = 0; i < src.Count; i++)
            {
                // For combined [A,B,C] and source [C,A,D]: B is removed first, giving [A,C]. At
                // i=0, C is found at index 1 and moved, giving [C,A]. At i=1, A already matches.
                // At i=2 nothing is found, so D is inserted, giving [C,A,D].
                if (i < combined.Count && combined[i] == src[i]) continue;
                int idx = -1;
                // The search starts after i because positions before i already match the source.
                for (int j = i + 1; j < combined.Count; j++)
                    if (combined[j] == src[i]) { idx = j; break; }
                if (idx >= 0) combined.Move(idx, i);
                else combined.Insert(i, src[i]);
            }
        }

        /// <summary>
        /// Every node contributes (axis, zone, name) entries. A 2D node adds its Y axis only when
        /// it differs from X, and a 2.5D node contributes only its Z axis. Any pair claimed by two
        /// or more entries becomes one warning line. For example, a 1D node on axis 0 zone 1 and a
        /// 2D node with X axis 0 in zone 1 yield "Axis 0 · Zone 1: 1D Map #1, 2D Map #1".
        /// </summary>
        public void RefreshZoneConflicts()
        {
            var entries = new List<(int Axis, int Zone, string Name)>();
            foreach (var n in Nodes1D) entries.Add((n.Axis, n.Zone, n.DisplayName));
            foreach (var n in Nodes2D)
            {
                entries.Add((n.XAxis, n.Zone, n.DisplayName));
                if (n.XAxis != n.YAxis) entries.Add((n.YAxis, n.Zone, n.DisplayName));
            }
            foreach (var n in Nodes25D) entries.Add((n.ZAxis, n.Zone, n.DisplayName));

            var conflicts = entries.GroupBy(x => (x.Axis, x.Zone))
                .Where(g => g.Count() > 1)
                .Select(g => $"Axis {g.Key.Axis} · Zone {g.Key.Zone}: " +
                             string.Join(", ", g.Select(x => x.Name).Distinct()));
            // Becomes an empty string when there are no conflicts, which turns HasZoneConflict
            // false.
            ZoneConflictWarning = string.Join("\n", conflicts);
        }
        /// <summary>
        /// Clear fires the list handlers first. With a null or empty config the method stops there
        /// with no selection, and those handlers have already synced code generation and the merged
        /// lists. Loaded nodes keep config order without sorting and get no manager or global
        /// settings here; callers supply both afterwards.
        /// </summary>
        private void LoadNodesFromConnectionConfig(ErrorMapConnectionConfig? cfg)
        {
            Nodes1D.Clear();
            Nodes2D.Clear();
            Nodes25D.Clear();

            if (cfg == null || (cfg.Nodes1D.Count == 0 && cfg.Nodes2D.Count == 0 && cfg.Nodes25D.Count == 0))
            {
                SelectedNode = null;
                return;
            }

            foreach (var n in cfg.Nodes1D)
            {
                var vm = new ErrorMap1DViewModel();
                vm.ApplyFromConfig(n);
                WireNodeEvents1D(vm);
                Nodes1D.Add(vm);
            }
            foreach (var n in cfg.Nodes2D)
            {
                var vm = new ErrorMap2DViewModel();
                vm.ApplyFromConfig(n);
                WireNodeEvents2D(vm);
                Nodes2D.Add(vm);
            }
            foreach (var n in cfg.Nodes25D)
            {
                var vm = new ErrorMap25DViewModel();
                vm.ApplyFromConfig(n);
                WireNodeEvents25D(vm);
                Nodes25D.Add(vm);
            }
            // Picks the first node in 1D, 2D, 2.5D order, the same fallback RemoveNode uses.
            SelectedNode = (ErrorMapNodeBase?)Nodes1D.FirstOrDefault()
                        ?? (ErrorMapNodeBase?)Nodes2D.FirstOrDefault()
                        ?? (ErrorMapNodeBase?)Nodes25D.FirstOrDefault();
            SyncCodeGen();
            RebuildCombinedCollections();
        }

        private void SyncCodeGen()
            => CodeGenViewModel.SyncNodes(Nodes1D, Nodes2D, Nodes25D);

        /// <summary>
        /// Rebuilds this connection's node lists from the live node properties, with enums stored
        /// as ints. It then stores the entry in the history under its IP and port and writes the
        /// file. Nothing is saved before SetAcsManager has supplied an address.
        /// </summary>
        private void SaveAllToConfig()
        {
            if (_ipAddress == null) return;
            var cfg = ErrorMapConfigService.Instance.GetOrCreate(_ipAddress, _port);
            cfg.Nodes1D.Clear(); cfg.Nodes2D.Clear(); cfg.Nodes25D.Clear();

            foreach (var node in Nodes1D)
                cfg.Nodes1D.Add(new ErrorMap1DNodeConfig
                {
                    DisplayName    = node.DisplayName,
                    Zone           = node.Zone,
                    Axis           = node.Axis,
                    Mode           = (int)node.SelectedMode,
                    Base           = node.BaseVal,
                    Step           = node.Step,
                    PointCount     = node.PointCount,
                    RefAxis        = node.RefAxis,
                    UsePSwitch     = node.UsePSwitch,
                    UseASwitch     = node.UseASwitch,
                    ScalingFactor  = node.ScalingFactor,
                    ScalingOffset  = node.ScalingOffset,
                    CorrVarName    = node.CorrVarName,
                    PosVarName     = node.PosVarName,
                    CorrectionUnit = (int)node.CorrectionUnit,
                    IsScopeVisible = node.IsScopeVisible
                });

            foreach (var node in Nodes2D)
                cfg.Nodes2D.Add(new ErrorMap2DNodeConfig
                {
                    DisplayName    = node.DisplayName,
                    Zone           = node.Zone,
                    XAxis          = node.XAxis,
                    YAxis          = node.YAxis,
                    Mode           = (int)node.SelectedMode,
                    ApplyX         = node.ApplyX,
                    ApplyY         = node.ApplyY,
                    XBase          = node.XBase,
                    XStep          = node.XStep,
                    XCount         = node.XCount,
                    YBase          = node.YBase,
                    YStep          = node.YStep,
                    YCount         = node.YCount,
                    AngleRad       = node.AngleRad,
                    CorrVarNameX   = node.CorrVarNameX,
                    CorrVarNameY   = node.CorrVarNameY,
                    PosVarNameX    = node.PosVarNameX,
                    PosVarNameY    = node.PosVarNameY,
                    CorrectionUnit = (int)node.CorrectionUnit,
                    IsScopeVisible = node.IsScopeVisible
                });

            foreach (var node in Nodes25D)
                cfg.Nodes25D.Add(new ErrorMap25DNodeConfig
                {
                    DisplayName    = node.DisplayName,
                    Zone           = node.Zone,
                    ZAxis          = node.ZAxis,
                    XAxis          = node.XAxis,
                    YAxis          = node.YAxis,
                    Mode           = (int)node.SelectedMode,
                    XBase          = node.XBase,
                    XStep          = node.XStep,
                    XCount         = node.XCount,
                    YBase          = node.YBase,
                    YStep          = node.YStep,
                    YCount         = node.YCount,
                    CorrVarNameZ   = node.CorrVarNameZ,
                    PosVarNameX    = node.PosVarNameX,
                    PosVarNameY    = node.PosVarNameY,
                    CorrectionUnit = (int)node.CorrectionUnit,
                    IsScopeVisible = node.IsScopeVisible
                });

            // Any history entry with the same IP and port is removed and cfg is appended. If
            // GetOrCreate returned that same object, this moves it to the end of the history.
            var existing = ErrorMapConfigService.Instance.Config.ConnectionHistory
                .FirstOrDefault(c => c.IpAddress == _ipAddress && c.Port == _port);
            if (existing != null)
                ErrorMapConfigService.Instance.Config.ConnectionHistory.Remove(existing);
            ErrorMapConfigService.Instance.Config.ConnectionHistory.Add(cfg);
            ErrorMapConfigService.Instance.Save();

            DXMessageBox.Show(
                $"설정이 저장되었습니다.\n\n" +
                $"1D 노드 {Nodes1D.Count}개 / 2D 노드 {Nodes2D.Count}개 / 2.5D 노드 {Nodes25D.Count}개\n" +
                $"{ErrorMapConfigService.Instance.ConfigFilePath}",
                "저장 완료", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// Unsaved node edits are discarded: nodes are cleaned up, the file is re-read and the
        /// lists are rebuilt. Managers are reattached only when one is held, and the
        /// global-settings subscription and bindings are refreshed.
        /// </summary>
        private void ReloadFromConfig()
        {
            if (_ipAddress == null) return;

            foreach (var node in Nodes1D) node.Cleanup();
            foreach (var node in Nodes2D) node.Cleanup();
            foreach (var node in Nodes25D) node.Cleanup();

            // Re-reads the file. GetOrCreate below then runs against the reloaded configuration.
            ErrorMapConfigService.Instance.Reload();

            var cfg = ErrorMapConfigService.Instance.GetOrCreate(_ipAddress, _port);
            LoadNodesFromConnectionConfig(cfg);

            if (_acsManager != null)
            {
                foreach (var node in Nodes1D) node.SetAcsManager(_acsManager, _ipAddress, _port);
                foreach (var node in Nodes2D) node.SetAcsManager(_acsManager, _ipAddress, _port);
                foreach (var node in Nodes25D) node.SetAcsManager(_acsManager, _ipAddress, _port);
            }

            // The settings object returned after a reload may not be the one subscribed before, so
            // the handler is moved to the current object. All settings-backed properties are then
            // re-raised.
            SubscribeToGlobalSettings();
            ApplyGlobalSettings();
            RaisePropertyChanged(nameof(GlobalSettings));
            RaisePropertyChanged(nameof(ParamDecimalPlaces));
            RaisePropertyChanged(nameof(GridDecimalPlaces));
            RaisePropertyChanged(nameof(StatusDecimalPlaces));
            RaisePropertyChanged(nameof(StatusUpdateIntervalMs));
            RaisePropertyChanged(nameof(MaxAxisCount));

            DXMessageBox.Show(
                $"설정을 불러왔습니다.\n\n" +
                $"1D 노드 {Nodes1D.Count}개 / 2D 노드 {Nodes2D.Count}개 / 2.5D 노드 {Nodes25D.Count}개\n" +
                $"{ErrorMapConfigService.Instance.ConfigFilePath}",
                "불러오기 완료", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// Reads the settings once and passes the individual values to each node. The 2.5D call
        /// takes four values where the other two types take five.
        /// </summary>
        internal void ApplyGlobalSettings()
        {
            var settings = ErrorMapConfigService.Instance.GetGlobalSettings();
            foreach (var n in Nodes1D)
                n.ApplyGlobalSettings(settings.ParamDecimalPlaces, settings.GridDecimalPlaces,
                    settings.StatusDecimalPlaces, settings.StatusUpdateIntervalMs, settings.MaxAxisCount);
            foreach (var n in Nodes2D)
                n.ApplyGlobalSettings(settings.ParamDecimalPlaces, settings.GridDecimalPlaces,
                    settings.StatusDecimalPlaces, settings.StatusUpdateIntervalMs, settings.MaxAxisCount);
            foreach (var n in Nodes25D)
                n.ApplyGlobalSettings(settings.ParamDecimalPlaces, settings.GridDecimalPlaces,
                    settings.StatusDecimalPlaces, settings.MaxAxisCount);
        }

        /// <summary>
        /// Collects each distinct (axis, zone) pair over all nodes, so a pair shared by several
        /// nodes is unmapped once. With a 1D node on axis 0 zone 1 and a 2D node with X 0, Y 1 in
        /// zone 1, it sends "ERRORUNMAP 0,1" and "ERRORUNMAP 1,1".
        /// </summary>
        private void ExecuteAllErrorUnmap()
        {
            // Does nothing, and shows no message, while the manager is missing or reports itself
            // not connected.
            if (_acsManager == null || !_acsManager.IsConnected) return;

            var axisZones = new System.Collections.Generic.HashSet<(int,int)>();
            foreach (var node in Nodes1D) axisZones.Add((node.Axis, node.Zone));
            foreach (var node in Nodes2D) { axisZones.Add((node.XAxis, node.Zone)); if (node.XAxis != node.YAxis) axisZones.Add((node.YAxis, node.Zone)); }
            foreach (var node in Nodes25D) axisZones.Add((node.ZAxis, node.Zone));

            if (axisZones.Count == 0)
            {
                DXMessageBox.Show("등록된 ErrorMap 노드가 없습니다.", "알림", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var errors = new List<string>();
            foreach (var (axis, zone) in axisZones)
            {
                string result = string.Empty;
                _acsManager.Transaction($"ERRORUNMAP {axis},{zone}", ref result);
                // An empty reply or "0" counts as success; any other reply text is recorded
                // against its pair.
                if (!string.IsNullOrWhiteSpace(result) && result.Trim() != "0")
                    errors.Add($"Ax{axis} Zone{zone}: {result.Trim()}");
            }

            // The report is refreshed before the result message, so the list already shows the new
            // state when the box appears.
            ExecuteQueryErrorMapRep();

            if (errors.Count > 0)
                DXMessageBox.Show("일부 ERRORUNMAP 실패:\n" + string.Join("\n", errors), "경고", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            else
                DXMessageBox.Show($"모든 ErrorMap이 해제되었습니다. ({axisZones.Count}개 항목)", "완료", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// Sends the report query and replaces the items in place. When not connected it returns
        /// early and the previous items stay visible.
        /// </summary>
        private void ExecuteQueryErrorMapRep()
        {
            if (_acsManager == null || !_acsManager.IsConnected) return;
            string response = string.Empty;
            _acsManager.Transaction("#ERRORMAPREP", ref response);
            var items = ParseErrorMapRepFull(response);
            ErrorMapRepItems.Clear();
            foreach (var item in items) ErrorMapRepItems.Add(item);
        }

        // "Axis N: ...Compensation [Not] Active" 및 후속 "Zone M: ...Compensation [Not] Active" 줄 파싱
        private static List<ErrorMapRepAxisItem> ParseErrorMapRepFull(string raw)
        {
            // Splits on both CR and LF with empty entries dropped, so CRLF and LF replies give the
            // same lines.
            var result = new List<ErrorMapRepAxisItem>();
            if (string.IsNullOrWhiteSpace(raw)) return result;
            var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Zone lines attach to the most recent Axis line. Zone lines before any Axis line, and
            // lines matching neither pattern, are ignored.
            ErrorMapRepAxisItem? current = null;
            foreach (var line in lines)
            {
                var trimmed = line.Trim();

                var axisMatch = Regex.Match(trimmed, @"^Axis\s+(\d+)\s*:\s*(.+)$");
                if (axisMatch.Success)
                {
                    int axisNum = int.Parse(axisMatch.Groups[1].Value);
                    string rest = axisMatch.Groups[2].Value.Trim();
                    // Active means the rest of the line does not contain "Not Active". The display
                    // text is fixed wording, not the reply text.
                    bool isActive = !rest.Contains("Not Active");
                    current = new ErrorMapRepAxisItem
                    {
                        AxisNumber = axisNum,
                        IsActive   = isActive,
                        DisplayText = isActive
                            ? $"Axis {axisNum}: Dynamic Error Compensation"
                            : $"Axis {axisNum}: Not Active"
                    };
                    result.Add(current);
                }
                else if (current != null)
                {
                    var zoneMatch = Regex.Match(trimmed, @"^Zone\s+(\d+)\s*:\s*(.+)$");
                    if (zoneMatch.Success)
                    {
                        int zoneNum  = int.Parse(zoneMatch.Groups[1].Value);
                        string rest  = zoneMatch.Groups[2].Value.Trim();
                        bool isActive = !rest.Contains("Not Active");
                        // Any zone whose text does not start with "2D" is shown as 1D. "Zone 2: 2D
                        // Compensation Not Active" becomes zone 2, type 2D, inactive, displayed as
                        // "Zone 2: 2D Compensation Not Active".
                        string type   = rest.StartsWith("2D") ? "2D" : "1D";
                        string state  = isActive ? "Active" : "Not Active";
                        // Each zone item copies the axis number so a zone row alone is enough for
                        // RepExecuteCmd to build its command.
                        current.Zones.Add(new ErrorMapRepZoneItem
                        {
                            AxisNumber  = current.AxisNumber,
                            ZoneNumber  = zoneNum,
                            IsActive    = isActive,
                            DisplayText = $"Zone {zoneNum}: {type} Compensation {state}"
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Edits to Zone or Axis re-run the conflict check. The assignment replaces any earlier
        /// OnErrorMapStateChanged callback, so a map change made from the node refreshes the report
        /// list.
        /// </summary>
        private void WireNodeEvents1D(ErrorMap1DViewModel node)
        {
            node.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(ErrorMap1DViewModel.Zone) ||
                    e.PropertyName == nameof(ErrorMap1DViewModel.Axis))
                    RefreshZoneConflicts();
            };
            node.OnErrorMapStateChanged = () => ExecuteQueryErrorMapRep();
        }

        /// <summary>
        /// Watches both X and Y axes, since RefreshZoneConflicts uses both for 2D nodes.
        /// </summary>
        private void WireNodeEvents2D(ErrorMap2DViewModel node)
        {
            node.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(ErrorMap2DViewModel.Zone) ||
                    e.PropertyName == nameof(ErrorMap2DViewModel.XAxis) ||
                    e.PropertyName == nameof(ErrorMap2DViewModel.YAxis))
                    RefreshZoneConflicts();
            };
            node.OnErrorMapStateChanged = () => ExecuteQueryErrorMapRep();
        }

        /// <summary>
        /// Watches only ZAxis besides Zone, because that is the only axis RefreshZoneConflicts
        /// takes from a 2.5D node.
        /// </summary>
        private void WireNodeEvents25D(ErrorMap25DViewModel node)
        {
            node.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(ErrorMap25DViewModel.Zone) ||
                    e.PropertyName == nameof(ErrorMap25DViewModel.ZAxis))
                    RefreshZoneConflicts();
            };
            node.OnErrorMapStateChanged = () => ExecuteQueryErrorMapRep();
        }

        /// <summary>
        /// Checks the IsConnected flag of this view model; RepExecuteCmd additionally checks the
        /// manager's own IsConnected.
        /// </summary>
        private bool RepCanExecute(object? item) => IsConnected && _acsManager != null && item != null;

        /// <summary>
        /// An axis item targets every zone listed under it, and a zone item targets its single
        /// pair. An axis with no zones, or any other object, sends nothing. For cmd "ERRORMAPON",
        /// axis 0 and zone 2, the text sent is "ERRORMAPON 0,2". Replies follow the same
        /// empty-or-"0" success rule as ExecuteAllErrorUnmap.
        /// </summary>
        private void RepExecuteCmd(string cmd, object? item)
        {
            if (_acsManager == null || !_acsManager.IsConnected) return;
            var targets = new List<(int axis, int zone)>();
            if (item is ErrorMapRepAxisItem axisItem)
            {
                foreach (var z in axisItem.Zones)
                    targets.Add((axisItem.AxisNumber, z.ZoneNumber));
            }
            else if (item is ErrorMapRepZoneItem zoneItem)
            {
                targets.Add((zoneItem.AxisNumber, zoneItem.ZoneNumber));
            }
            if (targets.Count == 0) return;

            var errors = new List<string>();
            foreach (var (axis, zone) in targets)
            {
                string response = string.Empty;
                _acsManager.Transaction($"{cmd} {axis},{zone}", ref response);
                if (!string.IsNullOrWhiteSpace(response) && response.Trim() != "0")
                    errors.Add($"Ax{axis} Z{zone}: {response.Trim()}");
            }
            // The report is always refreshed after sending. A message appears only when some
            // target failed; success shows nothing, unlike ExecuteAllErrorUnmap.
            ExecuteQueryErrorMapRep();
            if (errors.Count > 0)
            {
                DXMessageBox.Show(string.Join("\n", errors), $"{cmd} 오류",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
