/*
 * Keeps a list of error-map nodes (1D, 2D and 2.5D) as checkable items and builds one controller
 * program text from the checked ones. The program is either copied to the clipboard or loaded into
 * a numbered program buffer through the AcsManager. SyncNodes rebuilds the item list and clears
 * any earlier output. ExecuteGenerate then writes the text in fixed sections: declarations, READ
 * lines, optional data writes, ErrorMap commands and a closing STOP. The generated string is
 * shared by both commands, their enable checks and the send path. CodeGenNodeItem watches its
 * node's PropertyChanged to keep a one-line summary current, so every item must be detached before
 * it is dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using DevExpress.Mvvm;
using DevExpress.Xpf.Core;
using JalviNor.Controller;
using JalviNor.ErrorMap.Services;

namespace JalviNor.ErrorMap.ViewModels
{
    /// <summary>
    /// Set the manager with SetAcsManager before sending. Call SyncNodes whenever the node set
    /// changes, and Cleanup when the view closes.
    /// </summary>
    public class CodeGenerationViewModel : ViewModelBase
    {
        /// <summary>
        /// Null until SetAcsManager runs, and set back to null by Cleanup. ExecuteSend returns
        /// without doing anything while this is null.
        /// </summary>
        private AcsManager _acsManager;
        /// <summary>
        /// Only a snapshot taken in SetAcsManager. Nothing in this class updates it afterwards, so
        /// Send's enable check reflects the state at that moment.
        /// </summary>
        private bool _isConnected;
        private string _generatedCode = string.Empty;
        private string _sendResultMessage = string.Empty;
        /// <summary>
        /// When true, the READ lines are written commented out and a Data Write section is added
        /// after them.
        /// </summary>
        private bool _includeDataWrite = false;
        /// <summary>
        /// Cast directly to ProgramBuffer in ExecuteSend, so it must stay within BufferNumbers.
        /// </summary>
        private int _selectedBufferIndex = 0;

        // ─── Properties ───────────────────────────────────────────────────────

        public bool IsConnected
        {
            get => _isConnected;
            private set => SetProperty(ref _isConnected, value, () => IsConnected);
        }

        public ObservableCollection<CodeGenNodeItem> NodeItems { get; } = new ObservableCollection<CodeGenNodeItem>();

        public string GeneratedCode
        {
            get => _generatedCode;
            private set => SetProperty(ref _generatedCode, value, () => GeneratedCode);
        }

        public string SendResultMessage
        {
            get => _sendResultMessage;
            private set => SetProperty(ref _sendResultMessage, value, () => SendResultMessage);
        }

        public bool IncludeDataWrite
        {
            get => _includeDataWrite;
            set => SetProperty(ref _includeDataWrite, value, () => IncludeDataWrite);
        }

        /// <summary>
        /// Holds 64 entries, 0 through 63, which are the choices offered for SelectedBufferIndex.
        /// </summary>
        public List<int> BufferNumbers { get; } = Enumerable.Range(0, 64).ToList();

        public int SelectedBufferIndex
        {
            get => _selectedBufferIndex;
            set => SetProperty(ref _selectedBufferIndex, value, () => SelectedBufferIndex);
        }

        // ─── Commands ─────────────────────────────────────────────────────────

        public ICommand SelectAllCommand { get; }
        public ICommand DeselectAllCommand { get; }
        public ICommand GenerateCommand { get; }
        public ICommand CopyCommand { get; }
        public ICommand SendCommand { get; }

        public CodeGenerationViewModel()
        {
            SelectAllCommand   = new DelegateCommand(() => SetAllSelected(true));
            DeselectAllCommand = new DelegateCommand(() => SetAllSelected(false));
            GenerateCommand    = new DelegateCommand(ExecuteGenerate);
            // Copy needs non-empty generated code. Send also needs the connection flag captured at
            // SetAcsManager time.
            CopyCommand        = new DelegateCommand(ExecuteCopy, () => !string.IsNullOrEmpty(_generatedCode));
            SendCommand        = new DelegateCommand(ExecuteSend, () => _isConnected && !string.IsNullOrEmpty(_generatedCode));
        }

        // ─── Public API ───────────────────────────────────────────────────────

        public void SetAcsManager(AcsManager manager)
        {
            _acsManager = manager;
            // A null manager gives false, so Send stays disabled.
            IsConnected = manager != null && manager.IsConnected;
        }

        public void Cleanup()
        {
            // Detaching first removes each item's handler from its node, so discarded items no
            // longer receive node change events.
            foreach (var item in NodeItems)
                item.Detach();
            NodeItems.Clear();
            _acsManager = null;
            IsConnected = false;
        }

        /// <summary>
        /// Items are added in the order 1D, then 2D, then 2.5D, and that order carries through to
        /// the generated sections. nodes1D and nodes2D are enumerated without a null check, so
        /// passing null for either throws. Only nodes25D may be null.
        /// </summary>
        public void SyncNodes(
            IEnumerable<ErrorMap1DViewModel> nodes1D,
            IEnumerable<ErrorMap2DViewModel> nodes2D,
            IEnumerable<ErrorMap25DViewModel> nodes25D = null)
        {
            // Old items must be detached before clearing, for the same reason as in Cleanup.
            foreach (var item in NodeItems)
                item.Detach();
            NodeItems.Clear();

            foreach (var n in nodes1D)
                NodeItems.Add(new CodeGenNodeItem(n, "1D"));
            foreach (var n in nodes2D)
                NodeItems.Add(new CodeGenNodeItem(n, "2D"));
            if (nodes25D != null)
            {
                foreach (var n in nodes25D)
                    NodeItems.Add(new CodeGenNodeItem(n, "2.5D"));
            }

            // Earlier output may refer to nodes that are gone now, so the text and the send
            // message are reset.
            GeneratedCode = string.Empty;
            SendResultMessage = string.Empty;
        }

        // ─── Private helpers ──────────────────────────────────────────────────

        private void SetAllSelected(bool selected)
        {
            foreach (var item in NodeItems)
                item.IsSelected = selected;
        }

        /// <summary>
        /// Each section loops over the same selected list, so a node's lines sit at the same
        /// position in every section. With nothing checked, the output is emptied, which disables
        /// Copy and Send.
        /// </summary>
        private void ExecuteGenerate()
        {
            var selected = NodeItems.Where(i => i.IsSelected).ToList();
            if (selected.Count == 0)
            {
                GeneratedCode = string.Empty;
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("! ===== D-Buffer Declarations =====");
            foreach (var item in selected)
            {
                var decl = BuildDBufferDecls(item);
                // Unknown node types yield an empty string and add no line.
                if (!string.IsNullOrEmpty(decl))
                    sb.AppendLine(decl);
            }

            sb.AppendLine("!");
            sb.AppendLine("! ===== Flash READ =====");
            // A leading "!" marks a comment line in the generated text, like the section headers.
            // With data write on, "READ name" becomes "! READ name", so the values are written
            // instead of read.
            var readPrefix = _includeDataWrite ? "! " : "";
            foreach (var item in selected)
            {
                foreach (var v in GetDBufferVarNames(item))
                    sb.AppendLine(readPrefix + "READ " + v);
            }

            if (_includeDataWrite)
            {
                sb.AppendLine("!");
                sb.AppendLine("! ===== Data Write =====");
                foreach (var item in selected)
                {
                    var dw = BuildDataWriteCode(item);
                    if (!string.IsNullOrEmpty(dw))
                    {
                        sb.AppendLine(dw);
                        // The separator is added only when a node produced data-write text.
                        sb.AppendLine("!");
                    }
                }
            }

            sb.AppendLine("!");
            sb.AppendLine("! ===== ErrorMap Commands =====");
            // Puts a blank line between consecutive nodes' command blocks but none before the
            // first. With three nodes, that gives two blank lines.
            bool first = true;
            foreach (var item in selected)
            {
                if (!first) sb.AppendLine();
                var cmds = BuildErrorMapCmds(item);
                if (!string.IsNullOrEmpty(cmds))
                    sb.AppendLine(cmds);
                first = false;
            }

            sb.AppendLine();
            sb.AppendLine("STOP");

            // Removes the final line break after STOP, so the text ends exactly at "STOP".
            GeneratedCode = sb.ToString().TrimEnd('\r', '\n');
            SendResultMessage = string.Empty;
        }

        /// <summary>
        /// Chooses the generator call from the node's runtime type by checking 1D, then 2D, then
        /// 2.5D. The first match wins, and any other type returns empty.
        /// </summary>
        private static string BuildDataWriteCode(CodeGenNodeItem item)
        {
            if (item.Node is ErrorMap1DViewModel n1)
            {
                var corr = n1.GetCorrectionsForCodeGen();
                var pos  = n1.GetPositionsForCodeGen();
                return AcsplCodeGenerator.Generate1D_DataWriteCode(n1.SelectedMode, n1.CorrVarName, n1.PosVarName, corr, pos);
            }
            if (item.Node is ErrorMap2DViewModel n2)
            {
                // Takes both axes' correction and position arrays in one tuple. ApplyX and ApplyY
                // are passed along beside them.
                var (corrX, corrY, posX, posY) = n2.GetCorrectionDataForCodeGen();
                return AcsplCodeGenerator.Generate2D_DataWriteCode(
                    n2.SelectedMode, n2.ApplyX, n2.ApplyY,
                    n2.CorrVarNameX, n2.CorrVarNameY, n2.PosVarNameX, n2.PosVarNameY,
                    corrX, corrY, posX, posY);
            }
            if (item.Node is ErrorMap25DViewModel n25)
            {
                var (corrZ, posX, posY) = n25.GetCorrectionDataForCodeGen();
                return AcsplCodeGenerator.Generate25D_DataWriteCode(
                    n25.SelectedMode, n25.CorrVarNameZ, n25.PosVarNameX, n25.PosVarNameY, corrZ, posX, posY);
            }
            return string.Empty;
        }

        /// <summary>
        /// Uses the same type dispatch as BuildDataWriteCode. Its output fills the declarations
        /// section that opens the program.
        /// </summary>
        private static string BuildDBufferDecls(CodeGenNodeItem item)
        {
            if (item.Node is ErrorMap1DViewModel n1)
                return AcsplCodeGenerator.Generate1D_DBufferDeclComment(
                    n1.Axis, n1.Zone, n1.SelectedMode, n1.PointCount, n1.CorrVarName, n1.PosVarName);
            if (item.Node is ErrorMap2DViewModel n2)
                return AcsplCodeGenerator.Generate2D_DBufferDeclComment(
                    n2.XAxis, n2.YAxis, n2.Zone, n2.SelectedMode, n2.ApplyX, n2.ApplyY,
                    n2.XCount, n2.YCount, n2.CorrVarNameX, n2.CorrVarNameY, n2.PosVarNameX, n2.PosVarNameY);
            if (item.Node is ErrorMap25DViewModel n25)
                return AcsplCodeGenerator.Generate25D_DBufferDeclComment(
                    n25.ZAxis, n25.XAxis, n25.YAxis, n25.Zone, n25.SelectedMode,
                    n25.XCount, n25.YCount, n25.CorrVarNameZ, n25.PosVarNameX, n25.PosVarNameY);
            return string.Empty;
        }

        /// <summary>
        /// Gives the names used for the READ lines. Unknown node types return an empty sequence, so
        /// they add no READ line.
        /// </summary>
        private static IEnumerable<string> GetDBufferVarNames(CodeGenNodeItem item)
        {
            if (item.Node is ErrorMap1DViewModel n1)
                return AcsplCodeGenerator.GetDBufferVarNames1D(n1.SelectedMode, n1.CorrVarName, n1.PosVarName);
            if (item.Node is ErrorMap2DViewModel n2)
                return AcsplCodeGenerator.GetDBufferVarNames2D(n2.SelectedMode, n2.ApplyX, n2.ApplyY,
                    n2.CorrVarNameX, n2.CorrVarNameY, n2.PosVarNameX, n2.PosVarNameY);
            if (item.Node is ErrorMap25DViewModel n25)
                return AcsplCodeGenerator.GetDBufferVarNames25D(n25.SelectedMode, n25.CorrVarNameZ, n25.PosVarNameX, n25.PosVarNameY);
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Gathers every setting the command generator needs for each node type. Only the 2D call
        /// receives an angle (AngleRad), and only the 1D call receives scaling and switch values.
        /// </summary>
        private static string BuildErrorMapCmds(CodeGenNodeItem item)
        {
            if (item.Node is ErrorMap1DViewModel n1)
                return AcsplCodeGenerator.Generate1D_ErrorMapCmds(
                    n1.Axis, n1.Zone, n1.SelectedMode, n1.BaseVal, n1.Step,
                    n1.CorrVarName, n1.PosVarName, n1.RefAxis, n1.UsePSwitch, n1.UseASwitch,
                    n1.ScalingFactor, n1.ScalingOffset);
            if (item.Node is ErrorMap2DViewModel n2)
                return AcsplCodeGenerator.Generate2D_ErrorMapCmds(
                    n2.XAxis, n2.YAxis, n2.Zone, n2.SelectedMode, n2.ApplyX, n2.ApplyY,
                    n2.XBase, n2.XStep, n2.YBase, n2.YStep,
                    n2.CorrVarNameX, n2.CorrVarNameY, n2.PosVarNameX, n2.PosVarNameY, n2.AngleRad);
            if (item.Node is ErrorMap25DViewModel n25)
                return AcsplCodeGenerator.Generate25D_ErrorMapCmds(
                    n25.ZAxis, n25.XAxis, n25.YAxis, n25.Zone, n25.SelectedMode,
                    n25.XBase, n25.XStep, n25.YBase, n25.YStep,
                    n25.CorrVarNameZ, n25.PosVarNameX, n25.PosVarNameY);
            return string.Empty;
        }

        private void ExecuteCopy()
        {
            if (!string.IsNullOrEmpty(_generatedCode))
                Clipboard.SetText(_generatedCode);
        }

        /// <summary>
        /// Reads the buffer's current contents first, so an existing program is never overwritten
        /// without a Yes answer. Choosing No returns early and leaves the old SendResultMessage in
        /// place.
        /// </summary>
        private void ExecuteSend()
        {
            if (_acsManager == null || string.IsNullOrEmpty(_generatedCode)) return;

            // The index comes from BufferNumbers, 0 to 63, and is cast straight to the enum.
            var buffer = (ProgramBuffer)_selectedBufferIndex;

            try
            {
                // 1. 기존 버퍼 내용 확인
                string existingContent = string.Empty;
                _acsManager.UploadBuffer(buffer, ref existingContent);

                // 버퍼에 이미 프로그램이 있으면 덮어쓰기 경고
                if (!string.IsNullOrWhiteSpace(existingContent))
                {
                    var res = DXMessageBox.Show(
                        $"Buffer {_selectedBufferIndex}에 이미 프로그램이 존재합니다.\n덮어쓰시겠습니까?",
                        "버퍼 덮어쓰기 확인",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (res != MessageBoxResult.Yes)
                        return;
                }

                // A false return and a thrown exception, from either the upload or the load, both
                // end up only in SendResultMessage.
                bool success = _acsManager.LoadBuffer(buffer, _generatedCode);
                SendResultMessage = success
                    ? $"Buffer {_selectedBufferIndex}에 전송 완료."
                    : "전송 실패 (LoadBuffer returned false).";
            }
            catch (Exception ex)
            {
                SendResultMessage = $"전송 실패: {ex.Message}";
            }
        }
    }

    // ─── CodeGenNodeItem ──────────────────────────────────────────────────────

    /// <summary>
    /// CodeGenerationViewModel의 목록 항목.
    /// 체크박스 선택 상태와 노드 요약 문자열을 관리합니다.
    /// </summary>
    public class CodeGenNodeItem : ViewModelBase
    {
        /// <summary>
        /// Starts as true, so every node is checked after SyncNodes until the user clears it.
        /// </summary>
        private bool   _isSelected = true;
        private string _summary;

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value, () => IsSelected);
        }

        /// <summary>원본 ErrorMap 노드 (DisplayName, Axis, Zone, SelectedMode 변경 시 Summary 갱신).</summary>
        public Models.ErrorMapNodeBase Node { get; }

        /// <summary>"1D" / "2D" / "2.5D"</summary>
        public string TypeLabel { get; }

        /// <summary>트리·노드 변경 시 자동 갱신되는 요약 문자열.</summary>
        public string Summary
        {
            get => _summary;
            private set => SetProperty(ref _summary, value, () => Summary);
        }

        /// <summary>
        /// Builds the summary once before subscribing. Later summary changes come only through
        /// OnNodePropertyChanged.
        /// </summary>
        public CodeGenNodeItem(Models.ErrorMapNodeBase node, string typeLabel)
        {
            Node      = node;
            TypeLabel = typeLabel;
            UpdateSummary();

            node.PropertyChanged += OnNodePropertyChanged;
        }

        /// <summary>
        /// nameof yields only the member name, so a name such as "Zone" matches whichever node type
        /// raised it. Changes to any property not listed, such as point counts or steps, leave
        /// Summary unchanged.
        /// </summary>
        private void OnNodePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ErrorMap1DViewModel.DisplayName):
                case nameof(ErrorMap1DViewModel.Axis):
                case nameof(ErrorMap1DViewModel.Zone):
                case nameof(ErrorMap1DViewModel.SelectedMode):
                case nameof(ErrorMap1DViewModel.UsePSwitch):
                case nameof(ErrorMap1DViewModel.UseASwitch):
                case nameof(ErrorMap2DViewModel.XAxis):
                case nameof(ErrorMap2DViewModel.YAxis):
                case nameof(ErrorMap25DViewModel.ZAxis):
                    UpdateSummary();
                    break;
            }
        }

        private void UpdateSummary()
        {
            // Worked example: a 1D node named "Map1" on axis 0, zone 1, mode label "AFF", with
            // both switches on gives "Map1  Ax0 · Z1 · AFF /a /p". The "/a" switch always comes
            // before "/p".
            if (Node is ErrorMap1DViewModel n1)
            {
                string modeLabel = GetModeLabel(ErrorMap1DViewModel.ModeItems, n1.SelectedMode);
                string swLabel   = (n1.UseASwitch ? " /a" : "") + (n1.UsePSwitch ? " /p" : "");
                Summary = $"{n1.DisplayName}  Ax{n1.Axis} · Z{n1.Zone} · {modeLabel}{swLabel}";
            }
            else if (Node is ErrorMap2DViewModel n2)
            {
                string modeLabel = GetModeLabel(ErrorMap2DViewModel.ModeItems, n2.SelectedMode);
                Summary = $"{n2.DisplayName}  Ax{n2.XAxis}+{n2.YAxis} · Z{n2.Zone} · {modeLabel}";
            }
            else if (Node is ErrorMap25DViewModel n25)
            {
                string modeLabel = GetModeLabel(ErrorMap25DViewModel.ModeItems, n25.SelectedMode);
                // The 2.5D summary always ends with the fixed " /a0", whatever the node's settings
                // are.
                Summary = $"{n25.DisplayName}  Ax{n25.XAxis}+{n25.YAxis} · Z{n25.Zone} + Z{n25.ZAxis} · {modeLabel} /a0";
            }
            else
            {
                // Node types other than the three known ones fall back to the node's TreeLabel.
                Summary = Node.TreeLabel;
            }
        }

        /// <summary>
        /// Returns the text before the first space of the matching entry's value. If the space is
        /// at index 0 or there is none, the whole value is returned. If the mode is not in the
        /// list, the enum name is returned.
        /// </summary>
        private static string GetModeLabel(
            System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<Models.ErrorMapMode, string>> items,
            Models.ErrorMapMode mode)
        {
            foreach (var kv in items)
            {
                if (kv.Key != mode) continue;
                // items의 Value는 "AFF   Absolute feed forward" 형태 → 앞 부분(코드)만 추출
                int sp = kv.Value.IndexOf(' ');
                return sp > 0 ? kv.Value.Substring(0, sp) : kv.Value;
            }
            return mode.ToString();
        }

        /// <summary>이벤트 구독 해제 (목록 갱신 전 호출).</summary>
        public void Detach()
        {
            // Call this before dropping the item. Otherwise the node keeps the item reachable and
            // keeps updating its Summary.
            Node.PropertyChanged -= OnNodePropertyChanged;
        }
    }
}
