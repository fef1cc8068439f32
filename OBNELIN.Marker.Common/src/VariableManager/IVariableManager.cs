/*
 * Stores each value under a scope name and a variable name; scopes are registered, cleared or
 * unregistered as a whole, and GetVariables returns one scope as a name-to-value map.
 */
using System.Collections.Generic;

namespace OBNELIN.Marker.Common.VariableManager
{
    /// <summary>Named string variables, grouped in scopes.</summary>
    public interface IVariableManager
    {
        void RegisterScope(string scopeName);
        void ClearScope(string scopeName);
        void UnregisterScope(string scopeName);
        bool HasScope(string scopeName);
        string GetVariable(string scopeName, string variableName);
        void SetVariable(string scopeName, string variableName, string value);
        void RemoveVariable(string scopeName, string variableName);
        IDictionary<string, string> GetVariables(string scopeName);
    }
}
