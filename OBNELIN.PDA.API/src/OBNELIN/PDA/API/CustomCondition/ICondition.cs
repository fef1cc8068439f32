/*
 * Condition contract: Initialize, plus Check returning a bool for a timestamp and integer-keyed
 * double signals.
 */
using System.Collections.Concurrent;

namespace OBNELIN.PDA.API.CustomCondition
{
    public interface ICondition
    {
        void Initialize();
        bool Check(double timestamp, ConcurrentDictionary<int, double> signals);
    }
}
