/*
 * Polls one controller variable at a fixed interval until a comparison against a target value
 * holds, then records the controller TIME at that moment. WaitAsync copies the condition's
 * settings once and then loops. Each pass checks for cancellation, then the timeout, then reads
 * the variable through TryRead and tests it with Matches. It then either returns a Fired result or
 * reports progress and waits. The result's Outcome separates fired, cancelled, timed out and read
 * error, and Message carries the text to show.
 */
using JalviNor.Controller;
using JalviNor.RtScope.ViewModels;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace JalviNor.RtScope.Services
{
	/// <summary>외부 Trigger 대기 결과.</summary>
	public sealed class ExternalTriggerResult
	{
		public ExternalTriggerOutcome Outcome { get; set; }
		public string Message { get; set; }

		/// <summary>조건 충족 시각의 컨트롤러 TIME(msec) — NaN=읽기 실패.</summary>
		public double FireTimeTick { get; set; } = double.NaN;
	}

	public static class ExternalTriggerPoller
	{
		/// <summary>연속 읽기 실패가 이 횟수에 이르면 폴링을 중단하고 에러로 끝낸다.</summary>
		private const int MAX_CONSECUTIVE_READ_ERRORS = 3;

		/// <summary><paramref name="cond"/> 조건이 충족될 때까지 폴링한다. <paramref name="armedLabel"/>은 폴링 중 상태 표시에 쓰는 헤더.</summary>
		public static async Task<ExternalTriggerResult> WaitAsync(AcsManager manager,
		                               ExternalTriggerCondition cond,
		                               IProgress<string> status,
		                               CancellationToken ct,
		                               string armedLabel = "Trigger Armed (Ext)")
		{
			if (manager == null || cond == null)
			{
				return Fail(ExternalTriggerOutcome.ReadError, "Trigger: 대상이 지정되지 않았습니다.");
			}
			string varName = (cond.VariableName ?? "").Trim();
			if (varName.Length == 0)
			{
				return Fail(ExternalTriggerOutcome.ReadError, "Trigger: 변수명이 비어 있습니다.");
			}

			// 폴링 중 cond가 변하지 않으므로 루프 시작 전에 한 번만 지역변수로 복사해 둔다.
			bool useIndex = cond.UseIndex;
			int index = cond.Index;
			bool integer = cond.ValueType == ExternalValueType.Integer;
			// An interval of zero or less becomes 1 ms, so the loop still waits between reads.
			int pollMs = Math.Max(1, cond.PollIntervalMs);
			double timeoutS = cond.TimeoutSec;
			string summary = cond.BuildSummary();

			Stopwatch sw = Stopwatch.StartNew();
			bool? prevMatched = null;
			int consecutiveErrors = 0;

			while (true)
			{
				if (ct.IsCancellationRequested)
				{
					return Fail(ExternalTriggerOutcome.Cancelled, null);
				}

				double elapsedSec = sw.Elapsed.TotalSeconds;
				// A timeout of zero or less waits without limit; with 5 s, the first pass at or
				// after 5.0 s returns Timeout.
				if (timeoutS > 0 && elapsedSec >= timeoutS)
				{
					return Fail(ExternalTriggerOutcome.Timeout, $"Trigger 타임아웃 ({timeoutS:F0}s) — {summary}");
				}

				if (TryRead(manager, varName, useIndex, index, integer, out double current))
				{
					// A good read clears the count, so only three failures in a row end the wait,
					// not three in total.
					consecutiveErrors = 0;
					bool matched = Matches(cond.Compare, current, cond.Value);
					// prevMatched starts as null, so with EdgeOnly a condition already true on the
					// first read does not fire; it must read false and then true on later polls.
					bool fire = cond.EdgeOnly ? prevMatched == false && matched : matched;
					prevMatched = matched;
					if (fire)
					{
						ExternalTriggerResult fired = new ExternalTriggerResult { Outcome = ExternalTriggerOutcome.Fired };
						// 조건 충족 시점의 컨트롤러 TIME을 기록한다 — 읽기 실패 시 보정 없이 진행한다.
						if (manager.ReadRealScalar("TIME", out double fireTick))
						{
							fired.FireTimeTick = fireTick;
						}
						else
						{
							fired.Message = "TIME 읽기 실패 — 트리거 시점 보정 없이 진행합니다.";
						}
						return fired;
					}
					status?.Report($"{armedLabel} — 트리거 대기 중... {summary}  (현재 {FormatValue(current, integer)}, {elapsedSec:F1}s)");
				}
				else
				{
					// 단일 읽기 실패는 다음 폴링 주기에 재시도하지만, 연속 실패는 중단하고 에러로 끝낸다.
					if (++consecutiveErrors >= MAX_CONSECUTIVE_READ_ERRORS)
					{
						// With an index the label reads like POS(2); without one it is the bare
						// name.
						string varLabel = useIndex ? $"{varName}({index})" : varName;
						return Fail(ExternalTriggerOutcome.ReadError, $"Trigger 변수를 읽지 못했습니다: {varLabel}\n{manager.GetLastErrorString()}");
					}
				}

				try
				{
					// A cancel during the delay throws here and gives the same Cancelled result as
					// the check at the top of the loop.
					await Task.Delay(pollMs, ct);
				}
				catch (OperationCanceledException)
				{
					return Fail(ExternalTriggerOutcome.Cancelled, null);
				}
			}
		}

		/// <summary>자료형·인덱스별로 읽어 double로 통일한다.</summary>
		private static bool TryRead(AcsManager manager, string varName, bool useIndex, int index, bool integer, out double value)
		{
			if (integer)
			{
				// Integer values are widened to double, so Matches and FormatValue treat both
				// types the same way.
				bool ok = useIndex ? manager.ReadIntegerScalar(varName, index, out int iv) : manager.ReadIntegerScalar(varName, out iv);
				value = iv;
				return ok;
			}
			return useIndex ? manager.ReadRealScalar(varName, index, out value) : manager.ReadRealScalar(varName, out value);
		}

		private static bool Matches(ExternalCompareOp op, double current, double target)
		{
			switch (op)
			{
				case ExternalCompareOp.Greater:        return current > target;
				case ExternalCompareOp.GreaterOrEqual: return current >= target;
				// Doubles are compared exactly here, with no tolerance.
				case ExternalCompareOp.Equal:           return current == target;
				case ExternalCompareOp.LessOrEqual:     return current <= target;
				case ExternalCompareOp.Less:            return current < target;
				// An unknown operator never matches, so the wait ends only by timeout, cancel or
				// read errors.
				default:
					return false;
			}
		}

		private static string FormatValue(double v, bool integer)
		{
			// Integers show no decimals and reals show four, so 3.14159 appears as 3.1416.
			return integer ? v.ToString("F0") : v.ToString("F4");
		}

		private static ExternalTriggerResult Fail(ExternalTriggerOutcome outcome, string message)
		{
			return new ExternalTriggerResult { Outcome = outcome, Message = message };
		}
	}
}
