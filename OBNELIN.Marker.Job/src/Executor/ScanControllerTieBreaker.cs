/*
 * Picks which scan controller serial handles a job element when several serials could. It also
 * splits a timed list of jobs across candidate serials. `BreakTie` keeps a job element's earlier
 * choice by matching its id and tag in the per-serial statistics. Otherwise `DoBreakTie` picks an
 * unused serial or the least-loaded one, and the element's statistics are recorded against it.
 * `BalanceTimeSpanList` works on its own input and does not touch the shared statistics map.
 */
using OBNELIN.Marker.Common;
using OBNELIN.Marker.JobElement;
using TuplesList = System.Collections.Generic.List<(System.TimeSpan, System.Collections.Generic.List<string>)>;
using System.Linq;
using System.Collections.Generic;
using System;

namespace OBNELIN.Marker.Job.Executor
{
    public class ScanControllerTieBreaker  // this class handles single instance in a ScanController which is used by multiple homogeneous jobelements in parallel
    {
        // documentations which we need herein
        // https://docs.microsoft.com/en-en/dotnet/api/system.collections.concurrent.concurrentdictionary-2.tryadd?view=netframework-4.8
        // https://docs.microsoft.com/en-en/dotnet/api/system.collections.concurrent.concurrentdictionary-2.trygetvalue?view=netframework-4.5#System_Collections_Concurrent_ConcurrentDictionary_2_TryGetValue__0_
        protected System.Collections.Concurrent.ConcurrentDictionary<string, JobStatistics> JobStatisticsMap { get; } = new System.Collections.Concurrent.ConcurrentDictionary<string, JobStatistics>();

        public string BreakTie(BaseJobElement jobElement, JobElementStatistics jobElementStatistics, string tag, ISet<string> candidates)
        {
            // Reusing the earlier serial keeps repeated calls for the same element and tag on one
            // controller and avoids recording its statistics twice.
            string sameSerial = JobStatisticsMap.FirstOrDefault(x => x.Value.JobElementStatistics.Any(y => y.ID == jobElement.JobElementID && y.Tag == tag)).Key;
            if (!string.IsNullOrWhiteSpace(sameSerial))
            {
                return sameSerial;
            }

            string serial = DoBreakTie(candidates);

            // `TryAdd` leaves an existing entry in place, so statistics accumulate per serial.
            JobStatisticsMap.TryAdd(serial, new JobStatistics());
            JobStatisticsMap[serial].AddStatistics(jobElementStatistics);

            return serial;
        }

        // balancing joblist in a way to minimize the number of scancontroller
        public List<string> BalanceTimeSpanList(TuplesList inputList)
        {
            // Each input entry is a duration with its candidate serials. The result holds one
            // serial per entry, in input order, and an empty string for entries without
            // candidates.
            Dictionary<String, TimeSpan> totalTimeDict = new Dictionary<string, TimeSpan>();
            // On empty input, `DefaultIfEmpty` supplies one default tuple with a zero duration, so
            // the sum is 0.
            double totalTime = inputList.DefaultIfEmpty().Sum(t => t.Item1.TotalMilliseconds);
            List<string> totalIDs = inputList.SelectMany(input => input.Item2).Distinct().ToList();


            // Accumulates load per serial, creating the entry on first use.
            void UpdateTimeNew(string str, TimeSpan timePerString)
            {
                if (totalTimeDict.ContainsKey(str))
                {
                    totalTimeDict[str] += timePerString;
                }
                else
                {
                    totalTimeDict[str] = timePerString;
                }
            }
            // Preloads the load of entries that have only one candidate, since that serial gets
            // them regardless. The per-id share is used only in that single-candidate case.
            foreach ((TimeSpan allTime, List<string> allIDs) in inputList)
            {
                if (allIDs.Count == 0) { continue; }
                TimeSpan allTimePerID = TimeSpan.FromTicks(allTime.Ticks / allIDs.Count);

                if (allIDs.Count == 1)
                {
                    UpdateTimeNew(allIDs.Single(), allTimePerID);
                }
            }
            // Greedily assigns each entry. Example: [(300ms,[A]), (600ms,[A,B])] gives total 900
            // and 2 ids, with A preloaded to 300. The first entry goes to A. For the second, A
            // stays only if 300 < (900−600)/2 = 150; it does not, so B, the least loaded at 0, is
            // chosen and gets 600. The result is [A, B].
            List<string> DistributeWithBalance(TuplesList tupleOfTimeSpanAndValue)
            {
                List<string> outList = new List<string>();

                string oldStr = null;
                foreach ((TimeSpan timeAll, List<string> allIDs) in tupleOfTimeSpanAndValue)
                {
                    if (allIDs.Count == 0)
                    {
                        outList.Add(string.Empty);
                        continue;
                    }
                    List<string> allSorted = allIDs.OrderBy(str => totalTimeDict.TryGetValue(str, out var resutl) ? resutl : TimeSpan.Zero).ToList();
                    // Keeps the previous serial while its load is below the fair share of the
                    // remaining time, so consecutive entries stay on one controller when balance
                    // allows.
                    if (oldStr != null && allSorted.Contains(oldStr) && totalTimeDict[oldStr].TotalMilliseconds < (totalTime - timeAll.TotalMilliseconds) / totalIDs.Count)
                    {
                        outList.Add(oldStr);
                        // Single-candidate entries were already counted in the preload, so their
                        // time is not added again.
                        if (allSorted.Count != 1)
                        {
                            UpdateTimeNew(oldStr, timeAll);
                        }
                    }
                    else
                    {
                        string smallest = allSorted.First();
                        outList.Add(smallest);
                        if (allSorted.Count != 1)
                        {
                            UpdateTimeNew(smallest, timeAll);
                        }
                        oldStr = smallest;
                    }
                }
                return outList;
            }

            return DistributeWithBalance(inputList);
        }

        /// <summary>
        /// Expects a non-empty candidate set. The first candidate without recorded elements wins at
        /// once. Otherwise the candidate with the smallest total execution time wins, and the
        /// strict less-than keeps the earlier candidate on equal times.
        /// </summary>
        private string DoBreakTie(ISet<string> candidates)
        {
            //it assumes the candidates set can not be empty
            // choose the serial with the smallest statistics
            string choice = string.Empty;
            // The start value lets the first candidate found in the map always win the comparison.
            double time = double.MaxValue;
            foreach (string candidate in candidates)
            {
                if (!JobStatisticsMap.ContainsKey(candidate) || JobStatisticsMap[candidate].JobElementCount == 0)
                {   // this serial is never used
                    choice = candidate;
                    break; // just go with this serial and break the foreach, work done
                }

                //work left: this serial is already in our map
                double seriaLTime = JobStatisticsMap[candidate].GetExecutionTime().TotalMilliseconds;
                if (seriaLTime < time)
                {
                    time = seriaLTime;
                    choice = candidate;
                }
            }

            // when no cadidate found is in the statistics, choose the first candidate:
            if (string.IsNullOrWhiteSpace(choice))
                choice = candidates.First();
            // Any choice made in the loop is a candidate from the set; `First()` is only reached
            // when the loop never set `choice`.
            return choice;
        }
    }
}
