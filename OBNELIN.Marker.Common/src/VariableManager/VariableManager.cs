/*
 * Stores string variables in named scopes, each scope being its own concurrent dictionary inside
 * an outer concurrent map. A scope has to be registered before any variable call, because every
 * variable operation goes through GetVariableMap, which throws ApplicationException for an unknown
 * scope. Registering a name that already exists also throws, while unregistering a missing scope
 * is only logged at debug level.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using slf4net;

namespace OBNELIN.Marker.Common.VariableManager
{
    internal class VariableManager : IVariableManager
    {
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> _scopeMap;
        private readonly ILogger _logger;
        public VariableManager(ILogger logger)
        {
            _scopeMap = new ConcurrentDictionary<string, ConcurrentDictionary<string, string>>();
            _logger = logger;
        }
        public void RegisterScope(string scopeName)
        {
            var result = _scopeMap.TryAdd(scopeName, new ConcurrentDictionary<string, string>());
            if (result == false) throw new ApplicationException("Scope " + scopeName + " cannot be created.");
        }
        public void ClearScope(string scopeName)
        {
            var variableMap = GetVariableMap(scopeName);
            // Empties the variables but keeps the scope registered, unlike UnregisterScope.
            variableMap.Clear();
        }

        public void UnregisterScope(string scopeName)
        {
            var removed = _scopeMap.TryRemove(scopeName, out _);
            if (removed == false) _logger.Debug("Scope " + scopeName + " cannot be removed.");
        }
        public bool HasScope(string scopeName) => _scopeMap.ContainsKey(scopeName);

        public string GetVariable(string scopeName, string variableName)
        {
            var variableMap = GetVariableMap(scopeName);
            // A missing variable returns null, which cannot be told apart from a stored null
            // value.
            return variableMap.TryGetValue(variableName, out var value) ? value : null;
        }

        public void SetVariable(string scopeName, string variableName, string value)
        {
            var variableMap = GetVariableMap(scopeName);
            // Overwrites any existing value for the name without error.
            variableMap[variableName] = value;
        }
        public void RemoveVariable(string scopeName, string variableName)
        {
            var variableMap = GetVariableMap(scopeName);
            // Removing a variable that does not exist is silently ignored.
            variableMap.TryRemove(variableName, out _);
        }
        public IDictionary<string, string> GetVariables(string scopeName)
        {
            var variableMap = GetVariableMap(scopeName);
            // Returns a snapshot copy, so later changes to the scope do not appear in it, and
            // edits to it do not reach the scope.
            return variableMap.ToDictionary(valuePair => valuePair.Key, valuePair => valuePair.Value);
        }
        private ConcurrentDictionary<string, string> GetVariableMap(string scopeName)
        {
            var result = _scopeMap.TryGetValue(scopeName, out var variableMap);
            if (result == false) throw new ApplicationException("Scope " + scopeName + " cannot be obtained.");
            return variableMap;
        }
    }
}
