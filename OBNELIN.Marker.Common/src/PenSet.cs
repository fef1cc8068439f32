using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace OBNELIN.Marker.Common
{
    /// <summary>
    /// 마커 펜 확장 정의.
    /// 디폴트펜(위치 인보킹시 기반펜)과 펜목록(번호별 펜) 정의.
    /// </summary>
    public class PenSet
    {
        #region Private Field

        private Dictionary<int, MarkerPen> _markerPenMap;
        private int _defaultPenNumber;
        

        #endregion

        #region Public Property

        /// <summary>
        /// 펜 세트 내 설정변경어블 펜 리스트
        /// 펜목록(번호별 펜정보) - Key:펜번호, Value:펜상세정보
        /// </summary>
        public IReadOnlyDictionary<int, MarkerPen> PenMap => new ReadOnlyDictionary<int, MarkerPen>(_markerPenMap);

        /// <summary>
        /// 디폴트펜(위치 인보킹시 기본으로 베이스가 될 펜설정)
        /// </summary>
        public MarkerPen DefaultPen { get; }

        /// <summary>
        /// 디폴트펜 번호
        /// </summary>
        public int DefaultPenNumber
        {
            // If the stored number has no pen, the getter falls back to the smallest pen number,
            // or to 1 when the set is empty, and stores the result.
            get
            {
                if (PenMap.ContainsKey(_defaultPenNumber)) return _defaultPenNumber;
                if (PenMap.Any())
                {
                    _defaultPenNumber = PenMap.Keys.Min();
                    return _defaultPenNumber;
                }

                _defaultPenNumber = 1;
                return _defaultPenNumber;
            }
            // Setting a number below 1 is ignored; an unknown number gets a new empty pen so the
            // getter keeps the value.
            set
            {
                if (value < 1) return;
                if (PenMap.ContainsKey(value) == false) AddPen(value, new MarkerPen());
                _defaultPenNumber = value;
            }
        }
        
        /// <summary>
        /// The indexer creates an empty pen for a missing number, unlike GetPenOrDefault; a number
        /// below 1 throws from AddPen.
        /// </summary>
        public MarkerPen this[int i] => GetMarkerPen(i);

        /// <summary>
        /// 펜셋 구분 GUID.<br/>
        /// 프로젝트 상 펜셋 유니크 식별자
        /// </summary>
        public Guid ID { get; set; }

        /// <summary>
        /// 펜셋 이름
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 펜셋 내 펜객체 존재여부
        /// </summary>
        public bool HasPen => _markerPenMap.Count > 0;

        #endregion

        /// <summary>
        /// 펜 셋 기본 생성자<br/>
        /// 펜셋 식별 GUID는 기본 생성<br/>
        /// 펜셋 명은 기본값 'Pen Set'
        /// </summary>
        public PenSet()
        {
            _markerPenMap = new Dictionary<int, MarkerPen>();
            Name = "Pen Set";
            ID = Guid.NewGuid();
            DefaultPen = new MarkerPen();
        }

        /// <summary>
        /// 펜셋에 펜 하나 추가
        /// </summary>
        /// <param name="penNumber">추가하는 펜번호</param>
        /// <param name="pen">추가한 펜객체</param>
        /// <returns>추가한 펜객체</returns>
        public MarkerPen AddPen(int penNumber, MarkerPen pen)
        {
            if (penNumber < 1)
                throw new ApplicationException($"Invalid pen number: {penNumber}. Pen number must be at least 1.");

            // An existing pen number is overwritten rather than rejected.
            _markerPenMap[penNumber] = pen;
            return pen;
        }

        /// <summary>
        /// 펜셋에서 펜번호로 펜 삭제
        /// </summary>
        /// <param name="penNumber">펜 번호</param>
        /// <returns>true면 삭제 성공, 기타 false</returns>
        public bool RemovePen(int penNumber)
        {
            if (_markerPenMap.ContainsKey(penNumber) == false) return false;
            _markerPenMap.Remove(penNumber);
            return true;
        }

        /// <summary>
        /// 펜셋 내 펜 리스트 전체 삭제
        /// </summary>
        public void Clear() => _markerPenMap.Clear();

        /// <summary>
        /// 디폴트펜에 펜베이스 값 복사
        /// </summary>
        /// <param name="pen">펜 베이스 객체</param>
        public void CopyToDefaultPen(MarkerPen pen)
        {
            DefaultPen.CopyFrom(pen);
        }

        public override string ToString()
        {
            return $@"""{Name}"" Count = {_markerPenMap.Count}";
        }

        /// <summary>
        /// 메서드 파라미터로 주어진 소스 펜셋의 값을 이 펜셋에 복사.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="keepPens"></param>
        /// <returns></returns>
        public PenSet CopyFrom(PenSet source, bool keepPens = false)
        {
            if (source == null) return this;
            Name = source.Name;
            ID = source.ID;
            CopyToDefaultPen(source.DefaultPen);
            Clear();
            // With keepPens the source's pen objects are taken over into this set's own dictionary,
            // so later adds or removes on either set leave the other alone; otherwise each pen is copied.
            if (keepPens) _markerPenMap = new Dictionary<int, MarkerPen>(source._markerPenMap);
            else foreach (var i in source._markerPenMap.Keys) AddPen(i, new MarkerPen().CopyFrom(source[i]));
            // Assigned last so the getter's fallback and the setter's auto-add work against the
            // pens just copied.
            DefaultPenNumber = source.DefaultPenNumber;

            return this;
        }

        /// <summary>
        /// 병합 : 메서드 파라미터로 주어진 소스 펜셋의 값을 이 펜셋에 병합한다.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public PenSet MergeFrom(PenSet source)
        {
            if (source == null) return this;
            DefaultPen.InheritValuesFrom(source.DefaultPen);

            // ToList snapshots the keys, since source[penNum] can add to source's map while it is
            // being enumerated.
            foreach (var penNum in source._markerPenMap.Keys.ToList())
            {
                var srcPen = source[penNum];
                // Existing pens take values from the source pen by inheritance; missing numbers
                // get a full copy.
                if (_markerPenMap.ContainsKey(penNum)) _markerPenMap[penNum].InheritValuesFrom(srcPen);
                else AddPen(penNum, new MarkerPen().CopyFrom(srcPen));
            }

            return this;
        }

        /// <summary>
        /// 펜셋 내 모든 펜번호 펜객체에 대해 디폴트펜에 의한 상속 수행
        /// </summary>
        /// <returns>상속 수행 후 자기 자신</returns>
        public PenSet InheritFromDefault()
        {
            foreach (var penNumber in _markerPenMap.Keys)
            {
                var pen = _markerPenMap[penNumber];
                pen.InheritValuesFrom(DefaultPen);
            }

            return this;
        }

        /// <summary>
        /// 펜셋 내 디폴트펜 및 설정펜 모든 값이 디폴트 상태인지 여부 반환
        /// </summary>
        /// <returns>디폴트팬 및 설정펜들 값이 모두 디폴트 상태면 true, 아니면 false</returns>
        public bool IsAllPensDefault()
        {
            return DefaultPen.IsAllDefault() && PenMap.Values.All(markerPen => markerPen.IsAllDefault());
        }

        /// <summary>
        /// 여러개의 펜번호에 대해 한번에 값 수정.<br/>
        /// 디폴트 펜은 0으로, 일반펜은 펜번호 호출<br/>
        /// 값이 있는 펜객체이며 이 객체를 해당 펜에 복사
        /// </summary>
        /// <param name="penNumbers">수정할 펜번호 리스트</param>
        /// <param name="valuePen">여러 펜에 일괄 복사할 펜객체</param>
        /// <param name="maskingPen">이 펜에 복사할 값을 표시하는 필드만 valuePen에 있는 값을 적용.<br/> 펜객체에 대해 각각 개별 복사</param>
        public void MassUpdatePens(IEnumerable<int> penNumbers, MarkerPen valuePen, MarkerPen maskingPen)
        {
            foreach (var penNum in penNumbers)
            {
                // Number 0 addresses DefaultPen; other numbers without a pen are skipped, not
                // created.
                if (penNum != 0 && PenMap.ContainsKey(penNum) == false) continue;
                var pen = penNum == 0 ? DefaultPen : PenMap[penNum];
                pen.CopyFrom(valuePen, maskingPen);
            }
        }

        /// <summary>
        /// 펜번호에 해당하는 펜 반환. 존재하지 않으면 생성 후 공백반환
        /// </summary>
        /// <param name="i">펜번호</param>
        /// <returns>펜번호에 해당하는 펜</returns>
        private MarkerPen GetMarkerPen(int i)
        {
            if (_markerPenMap.ContainsKey(i) == false) AddPen(i, new MarkerPen());
            return _markerPenMap[i];
        }

        /// <summary>
        /// 펜번호에 해당하는 펜 반환<br/>
        /// (펜번호 -1 일 경우 or 실제 펜번호에 해당하는 펜이 존재하지 않을 경우 자신의 디폴트 펜 반환)
        /// </summary>
        /// <param name="penNumber">펜 번호</param>
        /// <returns>펜번호에 해당하는 펜</returns>
        public MarkerPen GetPenOrDefault(int penNumber)
        {
            return PenMap.ContainsKey(penNumber)? PenMap[penNumber] : DefaultPen;
        }

        public bool ContainsSamePens(PenSet penSet)
        {
            // The raw field is compared, not the DefaultPenNumber getter, so an unresolved default
            // number can make otherwise equal sets differ.
            if (_defaultPenNumber != penSet._defaultPenNumber) return false;

            if (_markerPenMap.Count != penSet._markerPenMap.Count) return false;

            foreach (var pen in _markerPenMap)
            {
                if (penSet._markerPenMap.ContainsKey(pen.Key) == false)
                    return false;

                if (_markerPenMap[pen.Key].IsSame(penSet._markerPenMap[pen.Key]) == false)
                    return false;
            }

            return true;
        }
    }
}
