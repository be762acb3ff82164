using System;
using System.Diagnostics;

namespace JalviNor.Controller
{
    // 설정 파일(AppConnection.xml 등) 읽기/쓰기 실패를 보고하는 통로.
    //
    // 삼키지도 않고 덮어쓰지도 않는다:
    //   - Failed      : 구독자에게 알리는 이벤트.
    //   - Trace       : 로그에 남긴다.
    //   - LastFailure : 호출부가 폴백 여부를 판단할 수 있을 만큼의 맥락.
    public static class ConfigIoLog
    {
        /// <summary>
        /// Raised synchronously inside Report on the thread that failed the read or write.
        /// </summary>
        public static event Action<ConfigIoOperation, string, Exception> Failed;

        // 마지막 실패. 호출부는 이것을 조건으로 폴백 기본값을 택할 수 있다.
        public static ConfigIoFailure LastFailure { get; private set; }

        /// <summary>
        /// Each call replaces LastFailure, so only the most recent failure is kept, and nothing
        /// clears it after a later success.
        /// </summary>
        public static void Report(ConfigIoOperation operation, string path, Exception ex)
        {
            LastFailure = new ConfigIoFailure(operation, path, ex);
            // ex may be null; the message then prints empty instead of throwing.
            Trace.WriteLine($"[ConfigIo] {operation} 실패: {path} — {ex?.Message}");

            try
            {
                // A handler that throws stops the handlers after it, but the failure is already
                // recorded and traced above.
                Failed?.Invoke(operation, path, ex);
            }
            catch (Exception notifyEx)
            {
                // 보고 채널의 예외가 보고 자체를 막지 않도록 한다.
                Trace.WriteLine($"[ConfigIo] 통지 실패: {notifyEx.Message}");
            }
        }
    }

    public enum ConfigIoOperation
    {
        Load = 0,
        Save = 1,
    }

    public sealed class ConfigIoFailure
    {
        public ConfigIoOperation Operation { get; }
        public string Path { get; }
        public Exception Error { get; }

        public ConfigIoFailure(ConfigIoOperation operation, string path, Exception error)
        {
            Operation = operation;
            Path = path;
            Error = error;
        }

        /// <summary>
        /// Any operation other than Save is worded as a load.
        /// </summary>
        public override string ToString() =>
            $"설정 {(Operation == ConfigIoOperation.Save ? "저장" : "불러오기")} 실패: {Path} — {Error?.Message}";
    }
}
