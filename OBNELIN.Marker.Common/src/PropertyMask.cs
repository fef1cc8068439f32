/*
 * Records MultipleValuesFlag bits for each property under a key made from the calling type's full
 * name plus the property name. GetPropertyFullName builds that key and registers it as None on
 * first use, so it has to be called before AddFlag or RemoveFlag for the same key.
 */
using System;
using System.Collections.Generic;

namespace OBNELIN.Marker.Common
{
    /// <summary>
    /// 프로퍼티 다중선택일 경우 복사시 체크 여부 확인<br/>
    /// PropertyMap Key : FullName of Proeprty
    /// </summary>
    public class PropertyMask
    {
        public PropertyMask()
        {
            PropertyMap = new Dictionary<string, MultipleValuesFlag>();
        }

        public IDictionary<string, MultipleValuesFlag> PropertyMap { get; }

        public string GetPropertyFullName(Type callerType, string propertyName)
        {
            // Example: a caller type whose FullName is "A.B" and the property "Name" give the key
            // "A.B.Name".
            var propertyFullName = callerType.FullName + "." + propertyName;
            if (PropertyMap.ContainsKey(propertyFullName) == false)
                PropertyMap.Add(propertyFullName, MultipleValuesFlag.None);
            return propertyFullName;
        }

        public MultipleValuesFlag AddFlag(string fullPropertyName, MultipleValuesFlag flag)
        {
            // The compound assignment reads the current entry first, so a key that
            // GetPropertyFullName never registered throws KeyNotFoundException.
            PropertyMap[fullPropertyName] |= flag;
            return PropertyMap[fullPropertyName];
        }

        public MultipleValuesFlag RemoveFlag(string fullPropertyName, MultipleValuesFlag flag)
        {
            PropertyMap[fullPropertyName] &= ~flag;
            return PropertyMap[fullPropertyName];
        }
    }
}
