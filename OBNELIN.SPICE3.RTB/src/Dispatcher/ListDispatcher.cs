/*
 * Exposes command-list storage and execution as RPC methods. Most calls forward to
 * CommandManager's listManager and listExecutor, while abort and progress queries go to
 * ListExecutor.Instance. Lists are addressed by integer ID: methods that set, load, store, delete
 * or execute a list reject negative IDs with an ArgumentException before calling the manager. The
 * read-only queries pass the ID straight through.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OBNELIN.MsgPack.Rpc.Serialization;
using OBNELIN.SPICE3.RTB.ListCommand;

namespace OBNELIN.SPICE3.RTB.Dispatcher
{
  [MsgPackRpcServiceContract]
  public class ListDispatcher {
    [MsgPackRpcMethod]
    public void SetList(int listID, CommandList list, bool append) {
      if (listID<0)
        throw new ArgumentException($"listID must be >= 0, but is {listID}");
      CommandManager.Instance.listManager.Set(listID, list, append);
    }

    /// <summary>
    /// The ID is not checked here and goes directly to the listManager indexer.
    /// </summary>
    [MsgPackRpcMethod]
    public CommandList GetList(int listID) {
      return CommandManager.Instance.listManager[listID];
    }

    [MsgPackRpcMethod]
    public void LoadList(int listID) {
      if (listID < 0)
        throw new ArgumentException($"listID must be >= 0, but is {listID}");
      CommandManager.Instance.listManager.Load(listID);
    }

    [MsgPackRpcMethod]
    public void StoreList(int listID) {
      if (listID < 0)
        throw new ArgumentException($"listID must be >= 0, but is {listID}");
      CommandManager.Instance.listManager.Store(listID);
    }

    [MsgPackRpcMethod]
    public List<int> GetStoredListIDs()
      => CommandManager.Instance.listManager.GetStoredLists();

    [MsgPackRpcMethod]
    public void DeleteList(int listID, bool fromDisk) {
      if (listID < 0)
        throw new ArgumentException($"listID must be >= 0, but is {listID}");
      CommandManager.Instance.listManager.Delete(listID, fromDisk);
    }

    /// <summary>
    /// Reports the caret as the list's current Count, so the caret of a list holding 5 commands is
    /// 5.
    /// </summary>
    [MsgPackRpcMethod]
    public int GetListCaret(int listID) {
      var list = CommandManager.Instance.listManager[listID];
      return list.Count;
    }

    [MsgPackRpcMethod]
    public void ExecuteList(int listID) {
      if (listID < 0)
        throw new ArgumentException($"listID must be >= 0, but is {listID}");
      // Builds a one-element span that refers to the parameter itself, so no array is allocated
      // and the executor receives the same span shape that ExecuteLists passes.
      CommandManager.Instance.listExecutor.EnqueueLists(new ReadOnlySpan<int>(in listID));
    }

    [MsgPackRpcMethod]
    public void ExecuteLists(List<int> listIDs) {
      if (listIDs == null)
        throw new ArgumentException("No list IDs provided.");

      // AsSpan exposes the List's backing storage without copying, so IDs are enqueued in the
      // order given. An empty list passes the null check and reaches the executor as an empty
      // span.
      CommandManager.Instance.listExecutor.EnqueueLists(CollectionsMarshal.AsSpan(listIDs));
    }

    [MsgPackRpcMethod]
    public void AbortExecution()
      => ListExecutor.Instance.AbortExecutionAndReset(block: true, suppressErrors: false);

    [MsgPackRpcMethod]
    public ListStatus GetListStatus(int listID)
      => CommandManager.Instance.listManager.GetStatus(listID);

    [MsgPackRpcMethod]
    public bool IsExecutionInProgress()
      => ListExecutor.Instance.IsExecutionInProgress();

    [MsgPackRpcMethod]
    public ListExecutionStats GetLastExecutionStats()
      => CommandManager.Instance.listExecutor.LastExecutionStats;
  }
}
