namespace JalviNor.RtScope.Services
{
    /// <summary>
    /// 수집 시작 전 N샘플 Pre-trigger 링버퍼.
    /// - <see cref="Push"/>: 프로듀서 스레드에서 매 샘플 호출
    /// - <see cref="DrainTo"/>: 소비자 스레드에서 확보한 저장소에 패딩 행으로 이관
    /// 호출부에서 Count를 조회한 뒤 드레인까지 프로듀서가 일시 중지된 상태여야 한다(패딩 행 수 = Count).
    /// </summary>
    internal class PretriggerBuffer
    {
        /// <summary>
        /// Samples taken before the trigger. Reset must run before Push or DrainTo, and the
        /// producer must be paused while Count is read and the buffer is drained.
        /// </summary>
        private int _capacity;
        /// <summary>
        /// Count stops at the capacity, and older samples are overwritten after that.
        /// </summary>
        private volatile int _count;
        private int _head;                      // 다음 쓰기 슬롯
        private double[][] _values;             // [variable][slot]
        private double[] _timeTicks;
        private bool[] _gapFlags;

        public int Count => _count;

        public void Reset(int capacity, int varCount)
        {
            _capacity = capacity < 0 ? 0 : capacity;
            _count = 0;
            _head = 0;
            // All arrays are reallocated, so Reset also discards any earlier samples.
            _values = new double[varCount][];
            for (int v = 0; v < varCount; v++) _values[v] = new double[_capacity];
            _timeTicks = new double[_capacity];
            _gapFlags = new bool[_capacity];
        }

        public void Push(double timeTick, bool isGap, double[,] raw, int sampleIndex)
        {
            // A capacity of zero turns the buffer off, so Push does nothing and DrainTo returns 0.
            if (_capacity <= 0) return;
            _timeTicks[_head] = timeTick;
            _gapFlags[_head] = isGap;
            for (int v = 0; v < _values.Length; v++)
                _values[v][_head] = raw[sampleIndex, v + 1];
            // Example: with capacity 4 and head 3, the next head is 0, so the oldest slot is
            // overwritten.
            _head = (_head + 1) % _capacity;
            if (_count < _capacity) _count++;
        }

        /// <summary>버퍼 내용을 [offset, offset+Count) 위치에 시간순(가장 오래된 것부터)으로 기록하고 Count를 반환한다.</summary>
        public int DrainTo(double[][] values, double[] timeTicks, bool[] gapFlags, int offset)
        {
            if (_capacity <= 0) return 0;
            // Example: when full with capacity 4 and head 1, the order is slots 1, 2, 3, 0.
            int start = _count < _capacity ? 0 : _head;   // 가득 찬 경우만 head가 가장 오래된 슬롯
            for (int i = 0; i < _count; i++)
            {
                int src = (start + i) % _capacity;
                int dst = offset + i;
                timeTicks[dst] = _timeTicks[src];
                gapFlags[dst] = _gapFlags[src];
                for (int v = 0; v < _values.Length; v++)
                    values[v][dst] = _values[v][src];
            }
            // The buffer is not cleared here, so a second drain copies the same samples again.
            return _count;
        }
    }
}
