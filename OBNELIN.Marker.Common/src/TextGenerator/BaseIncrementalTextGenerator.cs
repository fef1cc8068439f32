using System;
using System.Text;

namespace OBNELIN.Marker.Common.TextGenerator
{
    /// <summary>
    /// 증가값 텍스트 생성.
    /// </summary>
    public abstract class BaseIncrementalTextGenerator : BaseTextGenerator
    {
        private long _batch = 1;
        private long _start = 1;
        private long _currentIteration;
        private IncrementalTextResetType _resetType = IncrementalTextResetType.Never;
        private long _lastNonSimulatedIteration;

        /// <summary>
        /// 텍스트 생성시점이 다른 경우 마지막 생성값 저장
        /// </summary>
        protected string LastValue { get; set; }

        /// <summary>
        /// 마지막에 텍스트를 생성한 시뮬레이션 ID
        /// </summary>
        protected internal Guid? LastSimulationID { get; set; }

        /// <summary>
        /// 최초 생성값을 설정
        /// </summary>
        public long Start
        {
            get => _start;
            set
            {
                // Changing Start restarts counting, so the first value after the change is Start
                // plus Increment divided by Batch.
                if (value != _start)
                    CurrentIteration = 0;
                _start = value;
            }
        }

        /// <summary>
        /// 증가분을 설정
        /// </summary>
        public long Increment { get; set; } = 1;

        /// <summary>
        /// 현재 생성 횟수
        /// </summary>
        public long CurrentIteration
        {
            get => _currentIteration;
            // In Execute reset mode every assignment stores 0, so the counter never advances
            // between runs.
            set => _currentIteration = ResetType == IncrementalTextResetType.Execute ? 0 : value;
        }

        /// <summary>
        /// 동일 값 배치 출력 횟수를 설정
        /// </summary>
        public long Batch
        {
            get => _batch;
            // Kept at least 1 because it is a divisor in GetCurrentIndex.
            set => _batch = Math.Max(1, value);
        }

        /// <summary>
        /// 최소 출력 자릿수
        /// </summary>
        public virtual int MinDigits { get; set; }

        /// <summary>
        /// 현재 횟수 리셋<br/>
        /// 앱에서만 대리자가 주입됨
        /// </summary>
        public Action ResetCounterDelegate { get; set; }

        /// <summary>
        /// 현재 횟수 리셋 타입
        /// </summary>
        public IncrementalTextResetType ResetType
        {
            get => _resetType;
            set
            {
                // Leaving Execute mode resets the counter and also invokes ResetCounterDelegate.
                if (_resetType == IncrementalTextResetType.Execute
                    && value != IncrementalTextResetType.Execute)
                    ResetCounter();
                _resetType = value;
            }
        }

        /// <summary>
        /// 현재 횟수 리셋 (현재 횟수와 시뮬레이션 값에 반영되지 않은 횟수값 모두 초기화)
        /// </summary>
        public void ResetCounter()
        {
            CurrentIteration = 0;
            _lastNonSimulatedIteration = 0;
            ResetCounterDelegate?.Invoke();
        }

        protected sealed override string DoGetNextValue(bool peek, bool preUpdate, Guid? simulationID)
        {
            // 이전에 실제 생성이 되었고 이번에는 시뮬레이션 생성!인 경우 현재 생성횟수 저장
            if (simulationID != null)
            {
                if (LastSimulationID == null)
                {
                    // On entering a simulation the real iteration is saved so it can be restored
                    // when normal output resumes.
                    _lastNonSimulatedIteration = CurrentIteration;

                    // If the iteration is not reset for a simulation, we should ignore a role-in timestamp incremented by simulation.
                    // While CurrentIteration is the physical serial number, CurrentIteration that does not understand which work is being worked on is meaningless. Simply, if both the physical serial and the timestamp keep increasing even in a simulation, the timestamp cannot be synchronized.
                    CurrentIteration = _lastNonSimulatedIteration;

                    // 역할중에는 현재 횟수, 저장된 값(_lastValue)에 영향이 없도록 원래 값 실제 증가시키고 원복한다.
                    // Update with actual increment. the variable "peek" have to be true in order to restore the original index
                    UpdateNextValue(true, preUpdate, simulationID, true);
                }
                else if (simulationID != LastSimulationID)
                {
                    // A new simulation ID starts again from the saved real iteration, so
                    // simulations do not add to one another.
                    CurrentIteration = _lastNonSimulatedIteration;
                    // Update with actual increment. the variable "peek" have to be true in order to restore the original index
                    UpdateNextValue(true, preUpdate, simulationID, true);
                }
            }
            else
            {
                // 정상 재생에 진입했을 때 이전 반복횟수로 돌아감. 역할중 증가한 값 무시.
                if (LastSimulationID.HasValue)
                {
                    // Back in normal output the saved iteration is restored before and after a
                    // forced update, discarding increments made during simulation.
                    CurrentIteration = _lastNonSimulatedIteration;
                    UpdateNextValue(true, preUpdate, null, true);
                    CurrentIteration = _lastNonSimulatedIteration;
                }
            }

            UpdateNextValue(peek, preUpdate, simulationID, false);
            LastSimulationID = simulationID;
            return LastValue;
        }

        /// <summary>
        /// 출력 후 매개 횟수 증가 얻기
        /// </summary>
        protected long GetCurrentIndex(bool peek)
        {
            // Peek computes the value without advancing the iteration.
            if (peek == false)
                _currentIteration++;
            // E.g. Start 1, Increment 1, Batch 3: iterations 0,1,2 give 1, 3,4,5 give 2.
            return Increment * (_currentIteration / Batch) + Start;
        }

        protected string GetFormatString()
        {
            var sb = new StringBuilder();
            for (var i = 0; i < MinDigits; i++)
                sb.Append('0');
            return sb.ToString();
        }

        // TextGenerator 의 값을 변경하는 유일 타이밍
        protected abstract void UpdateNextValue(bool peek, bool preUpdate, Guid? simulationID, bool isForced);
    }
}
