using System;
using System.Collections.Generic;
using System.IO;

namespace OBNELIN.Marker.Common.TextGenerator
{
    public abstract class BaseTextGenerator
    {
        /// <summary>
        /// 하위 클래스 고유 유형 반환
        /// </summary>
        public abstract TextGeneratorType Type { get; }

        /// <summary>
        /// 텍스트 생성시 실제 동작 수행<br/>
        /// GetNextValue 메서드 호출시 hook 된 직후 불림
        /// <seealso cref="GetNextValue"/>
        /// </summary>
        protected abstract string DoGetNextValue(bool peek, bool preUpdate, Guid? simulationID);

        /// <summary>
        /// 앱에서만 주입되는 Log 파일 경로
        /// </summary>
        public string LogPath { get; set; }

        /// <summary>
        /// 값 가져오기
        /// </summary>
        /// <param name="peek">값을 예측할 뿐 실제 상황은 아님</param>
        /// <param name="preUpdate">상태가 모두 확인된 직후 호출됨</param>
        /// <param name="simulationID">시뮬레이션 상황일때 UUID</param>
        /// <returns></returns>
        public string GetNextValue(bool peek, bool preUpdate, Guid? simulationID)
        {
            var result = DoGetNextValue(peek, preUpdate, simulationID);
            // Only real, committed values are logged; write failures are swallowed so logging
            // never stops generation.
            if (peek == false && preUpdate && simulationID == null && string.IsNullOrWhiteSpace(LogPath) == false)
            {
                var log = $@"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}	{result}";
                try
                {
                    File.AppendAllLines(LogPath, new List<string> { log });
                }
                catch { }
            }
            return result;
        }
    }
}
