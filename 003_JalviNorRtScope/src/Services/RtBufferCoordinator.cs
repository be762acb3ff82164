using System;
using System.Collections.Generic;
using System.Linq;
using JalviNor.Controller;

namespace JalviNor.RtScope.Services
{
    /// <summary>
    /// 버퍼 선언의 선언자/조정자.
    ///
    /// ACSPL+ 에는 변수를 하나만 지우는 명령이 없다. 선언을 고치려면
    /// 영속 변수를 전부 지우는 방법뿐이고, 그러면 다른 버퍼도 함께 사라진다.
    /// 그래서 버퍼마다 따로 선언자를 두지 않고 이 코디네이터 한 곳이 선언을 맡는다.
    /// </summary>
    public class RtBufferCoordinator
    {
        private static RtBufferCoordinator _instance;
        /// <summary>
        /// Lazy singleton with no locking, so the first access is expected to come from a single
        /// thread; both RT-Scope owners share this one instance so that one place owns all
        /// declarations.
        /// </summary>
        public static RtBufferCoordinator Instance => _instance ?? (_instance = new RtBufferCoordinator());

        private RtBufferCoordinator() { }

        public event EventHandler StateChanged;
        public event EventHandler<GlobalClearInfo> GlobalClearPerformed;

        private AcsManager _manager;

        private sealed class DeclState
        {
            public string Decl;
            public bool StaticType;
            /// <summary>선언 시점의 AcsManager.PersistentVariableEpoch.</summary>
            public int Epoch;
        }

        /// <summary>
        /// One remembered declaration per owner, so declaring for one owner never overwrites the
        /// record of the other.
        /// </summary>
        private readonly Dictionary<RtBufferOwner, DeclState> _decls = new Dictionary<RtBufferOwner, DeclState>();
        private readonly HashSet<RtBufferOwner> _busy = new HashSet<RtBufferOwner>();
        private readonly Dictionary<RtBufferOwner, Action> _stopHandlers = new Dictionary<RtBufferOwner, Action>();

        /// <summary>RT-Scope(MPU) 수집 세션 ID. 수집 중에만 값을 가진다.</summary>
        public string CurrentRtSessionId { get; private set; }

        /// <summary>
        /// Switching managers drops every remembered declaration and busy flag, because they
        /// describe the previous controller connection; stop handlers are kept.
        /// </summary>
        public void SetAcsManager(AcsManager manager)
        {
            _manager = manager;
            _decls.Clear();
            _busy.Clear();
            CurrentRtSessionId = null;
            RaiseStateChanged();
        }

        /// <summary>
        /// 영속 변수를 전부 지우기 전이나 앱 종료 시 진행 중인 측정을 멈추는 처리를 등록한다.
        /// </summary>
        public void RegisterStopHandler(RtBufferOwner owner, Action stop)
        {
            _stopHandlers[owner] = stop;
        }

        public bool IsBusy(RtBufferOwner owner) => _busy.Contains(owner);
        public bool IsAnyBusy => _busy.Count > 0;

        #region 수집 잠금

        /// <summary>
        /// 다른 쪽이 측정 중일 때 이 쪽의 Start를 허용할 수 있는가.
        /// 버퍼를 다시 선언해야 하는 구성이면 거부해서, 한 쪽 측정이 다른 쪽의 버퍼를 지우지 못하게 한다.
        /// </summary>
        public bool CanStart(RtBufferOwner owner, string desiredDecl, out string reason)
        {
            reason = null;
            if (IsBusy(owner))
            {
                reason = "수집 중";
                return false;
            }
            // With nobody collecting, a redeclaration that clears all persistent variables cannot
            // destroy a running capture, so starting is always allowed.
            if (!IsAnyBusy)
                return true;
            if (!NeedsDeclaration(owner, desiredDecl))
                return true;

            reason = DescribeBusyOwners() + " 측정 중 — 버퍼를 다시 만들어야 하는 구성이라 시작할 수 없습니다";
            return false;
        }

        public bool TryBeginCollection(RtBufferOwner owner, out string reason)
        {
            reason = null;
            if (IsBusy(owner))
            {
                reason = "이미 수집이 진행 중입니다.";
                return false;
            }
            _busy.Add(owner);
            if (owner == RtBufferOwner.RT)
                CurrentRtSessionId = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            RaiseStateChanged();
            return true;
        }

        public void EndCollection(RtBufferOwner owner)
        {
            // Ending a collection that was never begun is a no-op and raises no StateChanged.
            if (!_busy.Remove(owner))
                return;
            if (owner == RtBufferOwner.RT)
                CurrentRtSessionId = null;
            RaiseStateChanged();
        }

        #endregion

        #region 버퍼 선언

        public bool NeedsDeclaration(RtBufferOwner owner, string decl)
        {
            // With no manager nothing can be confirmed as declared, so a declaration is always
            // reported as needed.
            if (_manager == null)
                return true;
            DeclState s;
            // A matching text is not enough: if the manager's persistent-variable epoch moved
            // since the declaration, the controller may have lost it, so it is declared again.
            return !_decls.TryGetValue(owner, out s)
                || s.Decl != decl
                || s.Epoch != _manager.PersistentVariableEpoch;
        }

        /// <summary>기억한 선언을 잊어, 다음에 다시 선언하게 한다.</summary>
        public void ForgetDeclaration(RtBufferOwner owner)
        {
            if (_decls.Remove(owner))
                RaiseStateChanged();
        }

        /// <summary>
        /// 버퍼를 선언한다. 컨트롤러가 거부하면 영속 변수를 전부 지운 뒤 다시 선언하고,
        /// 함께 지워진 다른 버퍼의 선언도 되살린다.
        /// (진행 중인 측정이 있으면 지울 수 없으니 거부한다.)
        /// </summary>
        public bool EnsureDeclared(RtBufferOwner owner, string decl, bool staticType, out string error)
        {
            error = null;
            string label = DescribeBuffer(owner) + " 선언 실패";

            if (_manager == null || !_manager.IsConnected)
            {
                error = label + " — 통신 미연결";
                return false;
            }

            if (!NeedsDeclaration(owner, decl))
                return true;

            if (_manager.DeclareVariable(decl, staticType))
            {
                Remember(owner, decl, staticType);
                return true;
            }

            // The rejection message is read here only to consume it, so a later GetLastErrorString
            // reports the failure of the clear or redeclare instead of this one.
            _manager.GetLastErrorString(); // 거부 원인 소비
            // Declaring again requires a global clear, which would also wipe the buffer of the
            // capture in progress, so it is refused while anyone is collecting.
            if (IsAnyBusy)
            {
                error = label + " — " + DescribeBusyOwners() + " 측정 중\n"
                      + "버퍼(" + decl + ")를 다시 만들려면 진행 중인 측정의 버퍼까지 지워야 합니다.";
                return false;
            }

            // ACSPL+ 에는 변수 하나만 지우는 명령이 없어 영속 변수를 통째로 지운다.
            // 지우기 전에 등록된 측정을 먼저 멈춘다.
            foreach (var a in _stopHandlers.Values)
                try { a(); } catch { }

            // On failure _decls is still intact, so the other owners keep their remembered
            // declarations.
            if (!_manager.ClearAllPersistentVariables())
            {
                error = label + " — 영속 변수 삭제 실패\n" + _manager.GetLastErrorString();
                return false;
            }

            // 함께 지워진 선언을 기억해 두었다가 다시 선언한다.
            var cleared = _decls.Where(kv => kv.Key != owner).Select(kv => new { Owner = kv.Key, State = kv.Value }).ToList();
            _decls.Clear();

            // Other owners' buffers are not restored when this declare fails; they stay forgotten
            // and get declared on their next Start.
            if (!_manager.DeclareVariable(decl, staticType))
            {
                error = label + " — 컨트롤러가 선언을 거부(" + decl + ")\n" + _manager.GetLastErrorString();
                return false;
            }
            // The requesting owner is declared before the others are restored, so a failed restore
            // never blocks this caller.
            Remember(owner, decl, staticType);

            // 함께 지워진 선언을 있던 형식대로 되살린다.
            var failed = new List<string>();
            foreach (var item in cleared)
            {
                // Restore failures are collected rather than aborting, and the method still
                // returns true because the requester's own buffer exists.
                if (_manager.DeclareVariable(item.State.Decl, item.State.StaticType))
                    Remember(item.Owner, item.State.Decl, item.State.StaticType);
                else
                    failed.Add(DescribeOwner(item.Owner) + "(" + item.State.Decl + ")");
            }

            string detail = DescribeOwner(owner) + " 버퍼(" + decl + ")를 다시 만들기 위해 컨트롤러의 영속 변수를 전부 삭제했습니다.\n"
                          + "ACSPL+에는 변수를 하나만 지우는 명령이 없어 전역 삭제가 유일한 방법입니다.";
            if (cleared.Count > 0)
                detail += failed.Count == 0
                    ? "\n\n함께 지워진 " + string.Join(", ", cleared.Select(i => DescribeOwner(i.Owner)))
                      + " 버퍼는 복구했습니다."
                    : "\n\n복구하지 못한 버퍼: " + string.Join(", ", failed)
                      + "\n다음 Start에서 다시 선언되므로 측정에는 지장이 없습니다.";

            GlobalClearPerformed?.Invoke(this, new GlobalClearInfo
            {
                ShortStatus = "버퍼 재생성됨",
                Detail = detail
            });
            return true;
        }

        /// <summary>앱 종료: 측정을 멈추고 컨트롤러 영속 변수를 전부 삭제한다.</summary>
        public void ClearOnShutdown()
        {
            if (_manager == null || !_manager.IsConnected)
                return;
            foreach (var a in _stopHandlers.Values)
                try { a(); } catch { }
            try
            {
                // _decls is cleared only after the controller clear returns, so an exception
                // leaves the remembered state unchanged.
                _manager.ClearAllPersistentVariables();
                _decls.Clear();
            }
            catch { }
        }

        private void Remember(RtBufferOwner owner, string decl, bool staticType)
        {
            // Stamps the current epoch so a later clear done elsewhere through the manager
            // invalidates this entry in NeedsDeclaration.
            _decls[owner] = new DeclState { Decl = decl, StaticType = staticType, Epoch = _manager.PersistentVariableEpoch };
            RaiseStateChanged();
        }

        private static string DescribeOwner(RtBufferOwner owner) => owner == RtBufferOwner.RT ? "RT-Scope(MPU)" : "RT-Scope(SP)";
        private static string DescribeBuffer(RtBufferOwner owner) => owner == RtBufferOwner.RT ? "DC 변수(RTDC)" : "SP 버퍼(SPDCBUF)";
        private string DescribeBusyOwners() => string.Join(", ", _busy.Select(DescribeOwner));

        #endregion

        private void RaiseStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);

        public sealed class GlobalClearInfo
        {
            /// <summary>짧은 상태 문구.</summary>
            public string ShortStatus;
            /// <summary>자세한 설명.</summary>
            public string Detail;
        }
    }
}
