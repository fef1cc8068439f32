/*
 * Keeps a map from a (feature, transmitter) key to a list of (receiver, isBlocking) links.
 * AddChain links features the transmitter marks as Transmitter and the receiver marks as Receiver.
 * RemoveChain unlinks them and drops keys left empty. SetupChain swaps in a whole map.
 * HandleChainRequest groups a source's requests by receiver link and calls each linked receiver
 * once.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OBNELIN.Marker.Device
{
    /// <summary>
    /// Holds the device chains: for a feature on a transmitter, the receivers that follow it and
    /// whether the transmitter waits for each of them.
    /// </summary>
    public class DeviceCoordinator
    {
        public IDictionary<Tuple<ChainableFeatureType, BaseDeviceController>, IList<Tuple<BaseDeviceController, bool>>> DeviceChainMap { get; private set; }
            = new Dictionary<Tuple<ChainableFeatureType, BaseDeviceController>, IList<Tuple<BaseDeviceController, bool>>>();

        public void SetupChain(IDictionary<Tuple<ChainableFeatureType, BaseDeviceController>, IList<Tuple<BaseDeviceController, bool>>> deviceChainMap)
        {
            // The caller's dictionary is stored by reference, so later AddChain and RemoveChain
            // calls change that same object.
            DeviceChainMap = deviceChainMap;
        }

        public bool HasChain(BaseDeviceController sourceDevice, IList<ChainableFeatureType> chainableFeatureTypes)
        {
            // A key whose receiver list is empty does not count as a chain.
            return DeviceChainMap.Any(x => x.Key.Item2 == sourceDevice && chainableFeatureTypes.Contains(x.Key.Item1) && x.Value.Any());
        }

        /// <summary>
        /// Chains every feature the transmitter sends and the receiver takes.
        /// </summary>
        public void AddChain(BaseDeviceController transmitter, BaseDeviceController receiver, bool isBlocking)
        {
            foreach (var feature in transmitter.SupportedChainableFeatureMap.Where(x => x.Value.HasFlag(TransmitterReceiverType.Transmitter)).Select(x => x.Key))
            {
                // Features the receiver lacks, or has without the Receiver flag, are skipped, so a
                // pair with no common feature adds nothing.
                if (!receiver.SupportedChainableFeatureMap.TryGetValue(feature, out var type) || !type.HasFlag(TransmitterReceiverType.Receiver))
                    continue;

                var key = Tuple.Create(feature, transmitter);
                if (!DeviceChainMap.TryGetValue(key, out var receivers))
                    DeviceChainMap.Add(key, receivers = new List<Tuple<BaseDeviceController, bool>>());
                // A receiver already linked keeps its first isBlocking value; calling again with
                // the other value changes nothing.
                if (receivers.All(x => x.Item1 != receiver))
                    receivers.Add(Tuple.Create(receiver, isBlocking));
            }
        }

        public int RemoveChain(BaseDeviceController transmitter, BaseDeviceController receiver)
        {
            int removed = 0;
            // Both loops iterate over ToList snapshots, because removing from a Dictionary or List
            // while enumerating it throws InvalidOperationException.
            foreach (var entry in DeviceChainMap.Where(x => x.Key.Item2 == transmitter).ToList())
            {
                foreach (var link in entry.Value.Where(x => x.Item1 == receiver).ToList())
                {
                    entry.Value.Remove(link);
                    removed++;
                }
                if (!entry.Value.Any())
                    DeviceChainMap.Remove(entry.Key);
            }
            // The count is the number of links removed across all features; a receiver chained on
            // two features of the transmitter gives 2.
            return removed;
        }

        /// <summary>
        /// Hands each receiver chained to the source the requests for its features, and waits for
        /// the blocking receivers.
        /// </summary>
        public void HandleChainRequest(BaseDeviceController sourceDevice, IList<Tuple<ChainableFeatureType, ExpandoObject>> chainRequests, CancellationToken cancellationToken)
        {
            // Keys are (receiver, isBlocking) tuples, which compare by their items. One receiver
            // linked as blocking on one feature and non-blocking on another therefore gets two
            // separate calls.
            var receiverRequests = new Dictionary<Tuple<BaseDeviceController, bool>, IList<Tuple<ChainableFeatureType, ExpandoObject>>>();
            foreach (var request in chainRequests)
            {
                // Requests for a feature with no chain from this source are dropped.
                if (!DeviceChainMap.TryGetValue(Tuple.Create(request.Item1, sourceDevice), out var receivers))
                    continue;
                foreach (var receiver in receivers)
                {
                    if (!receiverRequests.TryGetValue(receiver, out var requests))
                        receiverRequests.Add(receiver, requests = new List<Tuple<ChainableFeatureType, ExpandoObject>>());
                    requests.Add(request);
                }
            }

            var blockingTasks = new List<Task>();
            foreach (var receiverRequest in receiverRequests)
            {
                // Every receiver's call starts before any wait, so the receivers run concurrently;
                // tasks of non-blocking receivers are never observed.
                var task = receiverRequest.Key.Item1.HandleExternalDeviceRequestAsync(receiverRequest.Value, cancellationToken);
                if (receiverRequest.Key.Item2)
                    blockingTasks.Add(task);
            }
            // With no blocking receivers the array is empty and this returns at once. Cancellation
            // throws OperationCanceledException, and a faulted task surfaces as an
            // AggregateException.
            Task.WaitAll(blockingTasks.ToArray(), cancellationToken);
        }
    }
}
