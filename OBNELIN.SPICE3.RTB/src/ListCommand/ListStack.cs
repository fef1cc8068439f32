/*
 * Keeps the call stack of command lists being executed. Each element holds a list, or the glyph
 * list of a character, together with its read position and its open loops, and StackHead applies
 * every operation to the top element. Pushing a list marks it as executing. When the top list runs
 * out of commands, the head pops it, clears that mark, returns the element to its pool, raises the
 * idle event, and continues with the list below. A failed branch or loop operation clears the
 * whole stack before the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.RTB.ListCommand
{
    internal class ListStack : IDisposable
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();


        internal ListStack()
        {
            Head = new StackHead(this);
        }

        internal int Count => _stack.Count;

        private readonly Stack<StackElement> _stack = new Stack<StackElement>(20);


        internal StackHead Head { get; }

        /// <summary>
        /// Set on every pop and when a pushed list ID is not found, so the ID outlives the element,
        /// which is recycled.
        /// </summary>
        internal int LastActiveList { get; private set; }

        /// <summary>
        /// Pops every element without raising idle events; afterwards this holds the ID of the
        /// bottom element.
        /// </summary>
        internal void Clear()
        {
            while (_stack.Count > 0)
            {
                // any execution state will be lost, but ListIDs and current command position are accessed by MarkUnused()
                StackElement e = _stack.Pop();
                LastActiveList = e.ListID;              // use ListID before MarkUnused() destroys this information!
                // Clearing the executing mark lets ListManager.Set and Remove change this list
                // again; both throw while IsExecuting is true.
                e.CommandList.SetNotExecuting();
                e.MarkUnused();
            }
        }

        internal bool IsNotEmpty => _stack.Count != 0;

        /// <summary>
        /// While the operating state is anything other than None, the list is logged and dropped
        /// unless force is true. An unknown ID makes the ListManager indexer throw
        /// KeyNotFoundException, which is rethrown here as ListNotFoundException.
        /// </summary>
        internal void Push(int listID, bool force = false)
        {
            try
            {
                if ((OperatingStateManager.Instance.OperatingState == OperatingState.None) || force)
                    _stack.Push(ListElement.Create(listID));
                else
                    _log.Error("Ignoring list with id {0}, because scanner monitoring error state is active!", listID);
            }
            catch (KeyNotFoundException e)
            {
                // Recorded before throwing so that LastActiveList names the list that could not be
                // started.
                LastActiveList = listID;
                throw new ListNotFoundException(String.Format("Unable to execute list with ID {0}. List does not exist.", listID), e);
            }
        }

        /// <summary>
        /// A character missing from the active font surfaces as KeyNotFoundException and is
        /// reported as ListNotFoundException; other exceptions from CharacterElement.Create pass
        /// through.
        /// </summary>
        internal void Push(char c)
        {
            try { _stack.Push(CharacterElement.Create(c)); }
            catch (KeyNotFoundException e)
            {
                throw new ListNotFoundException(String.Format("Unable to execute character {0}. Character does not exist for the currently active font.", c), e);
            }
        }

        internal void Push(string str)
        {
            // Characters are pushed from last to first so the first one ends on top and runs
            // first; for "AB", B is pushed, then A, and A executes first.
            for (int i = str.Length - 1; i >= 0; --i)
                Push(str[i]);
        }

        internal void RemoveAndNotify()
        {
            // Unlike Clear, this pops only the top element and then raises the idle event for it.
            StackElement e = _stack.Pop();
            // The ID is read before the element goes back to its pool, for the same reason given
            // in Clear.
            LastActiveList = e.ListID;
            e.ResetExecutionStatus();
            e.MarkUnused();
            // ProcessIdleEvent only raises an event for client IDs, so internal and character
            // lists finish silently.
            CommandManager.Instance.listManager.ProcessIdleEvent(LastActiveList);
        }

        public void Dispose()
        {
            Clear();
            Head.Dispose();
        }

        /// <summary>
        /// Gives access to the top element of the owning stack. It keeps no position of its own,
        /// and Peek on an empty stack throws InvalidOperationException.
        /// </summary>
        internal class StackHead : IDisposable
        {
            private readonly ListStack _stack;

            internal int ListID => _stack._stack.Peek().ListID;

            //command index
            internal int CommandIndex => _stack._stack.Peek().Pos;

            internal StackHead(ListStack stack)
            {
                _stack = stack;
            }

            /// <summary>
            /// An out-of-range or self-targeting branch aborts everything: the stack is cleared
            /// before the ArgumentException is rethrown.
            /// </summary>
            internal void Branch(int index)
            {
                try { _stack._stack.Peek().Branch(index); }
                catch (ArgumentException) { _stack.Clear(); throw; }
            }

            /// <summary>
            /// The loop restarts at the element's current read position, which is the index of the
            /// next command to fetch.
            /// </summary>
            internal void StartLoop(int loopUntil, int id)
            {
                _stack._stack.Peek().StartLoop(loopUntil, id);
            }

            /// <summary>
            /// An end without a matching loop start clears the stack before the exception is
            /// rethrown.
            /// </summary>
            internal void EndLoop(int id)
            {
                try { _stack._stack.Peek().EndLoop(id); }
                catch (InvalidOperationException) { _stack.Clear(); throw; } //something wrong, abort all
            }

            internal void ExitLoop()
            {
                try { _stack._stack.Peek().ExitLoop(); }
                catch (InvalidOperationException) { _stack.Clear(); throw; } //something wrong, abort all
            }

            //get the next command in head list to execute; cascade upwards as needed
            internal Command NextCommand
            {
                get
                {
                    // The top element is asked for its next command; if it is exhausted it is
                    // popped, and the element below is tried. This repeats until a command is
                    // found or the stack is empty, and then null is returned.
                    try
                    {
                        Command c;
                        do
                        {
                            if ((c = _stack._stack.Peek().NextCommand) != null)
                            {
                                return c;
                            }
                            else
                            {
                                _stack.RemoveAndNotify();
                            }
                        } while (_stack.IsNotEmpty);
                    }
                    catch (InvalidOperationException) { } //stack empty, return null
                    // Also reached when the stack is empty from the start, because Peek throws
                    // InvalidOperationException and the catch absorbs it.
                    return null;
                }
            }

            internal void SkipCommand()
            {
                // Reading NextCommand advances by one command, including any pops and idle events
                // that advancing causes.
                _ = NextCommand;
            }

            //peek the next command in head list to execute; cascade upwards as needed
            internal Command PeekCommand
            {
                get
                {
                    // Does not advance the read position, but it does pop exhausted elements above
                    // the bottom one and raises their idle events. For example, with an exhausted
                    // list A on top of list B, A is popped and B's next command is returned.
                    try
                    {
                        StackElement head = _stack.IsNotEmpty ? _stack._stack.Peek() : null;
                        while (head != null)
                        {
                            Command result;
                            if ((result = head.PeekCommand) != null)
                            {
                                return result;
                            }
                            // The bottom element is never popped here; when it is exhausted null
                            // is returned, and NextCommand pops it later.
                            if (_stack._stack.Count > 1)
                            {
                                _stack.RemoveAndNotify();
                                head = _stack._stack.Peek();
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                    catch (InvalidOperationException) { }
                    return null;
                }
            }


            internal void ExitList()
            {
                // Moves the top element to its end, so the next fetch pops it.
                try { _stack._stack.Peek().Exit(); }
                catch (InvalidOperationException) { _stack.Clear(); throw; } //something wrong, abort all
            }

            /// <summary>
            /// Shared by both PerformSwitch overloads and cleared in their finally blocks after
            /// each call.
            /// </summary>
            CommandValueReader _valueReader = new CommandValueReader();

            /// <summary>
            /// Evaluates a run of branch commands at the head, beginning with the peeked command,
            /// which is not yet consumed. Each command's first value is a relative offset, an
            /// absolute index or a list ID, and the second is compared with condition by bitwise
            /// AND. A case that does not match is consumed by NextCommand, and the next command is
            /// checked. The method returns -1 after a jump inside the list or on a non-branch
            /// command, and returns a list ID for the V2 and result kinds.
            /// </summary>
            internal int PerformSwitch(uint condition, out bool branch)
            {
                try
                {
                    Command current = null;
                    for (; (current = _stack._stack.Peek().PeekCommand) != null; current = NextCommand)
                    {
                        _valueReader.SetCommand(current);
                        branch = false;
                        switch (current.CmdCode)
                        {
                            case CommandCode.ListDefine_BranchConditional:
                            case CommandCode.ListDefine_BranchRelative:
                                {
                                    // The command is still unconsumed, so CommandIndex is one
                                    // below its index. The target works out as the command's own
                                    // index plus offset: a command at index 10 with offset 3 gives
                                    // 9 + 1 + 3 = 13.
                                    int offset = _valueReader.AsInt32;
                                    // Bit test: with condition 0b0110, a case value of 0b0100
                                    // branches and 0b1000 is skipped.
                                    if (current.CmdCode == CommandCode.ListDefine_BranchConditional && (_valueReader.AsInt32 & condition) == 0)  // no branch
                                        continue;

                                    try
                                    {
                                        // An offset of 0 would target the branch command itself.
                                        if (offset == 0) throw new ArgumentException("A relative branch offset may not be 0, which would cause an infinite loop).");
                                        _stack._stack.Peek().Branch(CommandIndex + 1 + offset);
                                    }
                                    catch (ArgumentException) { _stack.Clear(); throw; }
                                    return -1; //tell caller to refetch next command
                                }

                            case CommandCode.ListDefine_BranchSwitch:
                            case CommandCode.ListDefine_BranchAbsolute:
                                {
                                    int offset = _valueReader.AsInt32;
                                    if (current.CmdCode == CommandCode.ListDefine_BranchSwitch && (_valueReader.AsInt32 & condition) == 0)  // no branch
                                        continue;

                                    // jump to list defined Offset here
                                    try
                                    {
                                        // The offset is used as an absolute index, so the Branch
                                        // range rules apply: 0 up to Count, and not the current
                                        // position.
                                        _stack._stack.Peek().Branch(offset);
                                    }
                                    catch (ArgumentException) { _stack.Clear(); throw; }
                                    return -1;  //tell caller to refetch next command
                                }

                            case CommandCode.ListDefine_BranchConditionalV2:
                            case CommandCode.ListDefine_BranchSwitchV2:
                            case CommandCode.ListDefine_BranchConditionalPrevListResult:
                            case CommandCode.ListDefine_BranchSwitchMarkResult:
                                {
                                    _ = _valueReader.AsInt32;   // skip the list id
                                    // branch is true only for BranchConditionalV2 and
                                    // BranchSwitchV2. The two result kinds return the list ID with
                                    // branch false.
                                    branch = current.CmdCode == CommandCode.ListDefine_BranchConditionalV2
                                          || current.CmdCode == CommandCode.ListDefine_BranchSwitchV2;
                                    bool conditional = current.CmdCode == CommandCode.ListDefine_BranchConditionalV2
                                                    || current.CmdCode == CommandCode.ListDefine_BranchConditionalPrevListResult;

                                    if (conditional && (_valueReader.AsInt32 & condition) == 0)  // no branch
                                        continue;

                                    // The branch command was only peeked. Fetching it here
                                    // consumes it, and resetting the reader rereads its first
                                    // value, the list ID.
                                    current = NextCommand;
                                    _valueReader.SetCommand(current);
                                    return _valueReader.AsInt32;    // id of the list to execute
                                }

                            default:
                                // The non-branch command is left unconsumed, so the caller fetches
                                // it normally.
                                return -1;
                        }
                    }
                }
                finally
                {
                    _valueReader.Clear();
                }
                // Reached when the top element has no command left; the element's own peek is
                // used, so nothing is popped here.
                branch = false;
                return -1;
            }

            /// <summary>
            /// Same walk as the uint overload, but a case matches only when its second value equals
            /// condition exactly, with no bit test.
            /// </summary>
            internal int PerformSwitch(int condition, out bool branch)
            {
                try
                {
                    Command current = null;
                    for (; (current = _stack._stack.Peek().PeekCommand) != null; current = NextCommand)
                    {
                        _valueReader.SetCommand(current);
                        branch = false;
                        switch (current.CmdCode)
                        {
                            case CommandCode.ListDefine_BranchConditional:
                            case CommandCode.ListDefine_BranchRelative:
                                {
                                    int offset = _valueReader.AsInt32;
                                    if (current.CmdCode == CommandCode.ListDefine_BranchConditional && _valueReader.AsInt32 != condition)  // no match
                                        continue;

                                    try
                                    {
                                        if (offset == 0) throw new ArgumentException("A relative branch offset may not be 0, which would cause an infinite loop).");
                                        _stack._stack.Peek().Branch(CommandIndex + 1 + offset);
                                    }
                                    catch (ArgumentException) { _stack.Clear(); throw; }
                                    return -1; //tell caller to refetch next command
                                }

                            case CommandCode.ListDefine_BranchSwitch:
                            case CommandCode.ListDefine_BranchAbsolute:
                                {
                                    int offset = _valueReader.AsInt32;
                                    if (current.CmdCode == CommandCode.ListDefine_BranchSwitch && _valueReader.AsInt32 != condition)  // no branch
                                        continue;

                                    // jump to list defined Offset here
                                    try
                                    {
                                        _stack._stack.Peek().Branch(offset);
                                    }
                                    catch (ArgumentException) { _stack.Clear(); throw; }
                                    
                                    return - 1; //tell caller to refetch next command
                                }

                            case CommandCode.ListDefine_BranchConditionalV2:
                            case CommandCode.ListDefine_BranchSwitchV2:
                            case CommandCode.ListDefine_BranchConditionalPrevListResult:
                            case CommandCode.ListDefine_BranchSwitchMarkResult:
                                {
                                    _ = _valueReader.AsInt32;   // skip the list id
                                    branch = current.CmdCode == CommandCode.ListDefine_BranchConditionalV2
                                          || current.CmdCode == CommandCode.ListDefine_BranchSwitchV2;
                                    bool conditional = current.CmdCode == CommandCode.ListDefine_BranchConditionalV2
                                                    || current.CmdCode == CommandCode.ListDefine_BranchConditionalPrevListResult;

                                    if (conditional && _valueReader.AsInt32 != condition)  // no match
                                        continue;

                                    current = NextCommand;
                                    _valueReader.SetCommand(current);
                                    return _valueReader.AsInt32;    // id of the list to execute
                                }

                            default:
                                return -1;
                        }
                    }
                }
                finally
                {
                    _valueReader.Clear();
                }
                branch = false;
                return -1;
            }

            public void Dispose()
            { }
        }


        /// <summary>
        /// One entry of the stack: a command list, the index of the next command to read, and a
        /// stack of open loops. MarkUnused returns it to the pool of its concrete type.
        /// </summary>
        private abstract class StackElement : IDisposable, IClearable
        {
            internal abstract void MarkUnused();

            internal int ListID { get; private set; }

            /// <summary>
            /// Exposed to ListStack so that Clear can reset the executing mark of each element it
            /// pops.
            /// </summary>
            protected internal CommandList CommandList { get; protected set; }

            /// <summary>
            /// Pos is the index of the last fetched command. After NextCommand returns index 4,
            /// _curPos is 5 and Pos is 4.
            /// </summary>
            internal int Pos => _curPos - 1;

            private int _curPos;

            /// <summary>
            /// Bounds are checked against CommandList.Count on every call rather than against a
            /// stored length.
            /// </summary>
            internal Command NextCommand => _curPos >= CommandList.Count ? null : CommandList[_curPos++];

            internal Command PeekCommand => _curPos >= CommandList.Count ? null : CommandList[_curPos];

            internal void ResetExecutionStatus()
            {
                CommandList.SetNotExecuting();
            }
            
            // loop iterator
            private readonly Stack<Loop> _loop = new Stack<Loop>();

            /// <summary>
            /// Used only by ExitLoop to read the loop ID of LoopEnd commands while scanning
            /// forward.
            /// </summary>
            CommandValueReader _valueReader = new CommandValueReader();

            protected StackElement()
            {
                CommandList = null;
                ListID = -1;
                _curPos = 0;
            }

            /// <summary>
            /// Unlinks the list and returns every open loop to the loop pool. The read position is
            /// not reset here; Init does that.
            /// </summary>
            public void Clear()
            {
                CommandList = null; // break the link
                ListID = -1;
                foreach (Loop loop in _loop)
                    loop.MarkUnused();
                _loop.Clear();
                _valueReader.Clear();
            }

            protected void Init(int listID, CommandList commandList)
            {
                // Clearing first releases any loops left over from the element's previous use in
                // the pool.
                Clear();
                CommandList = commandList;
                ListID = listID;
                _curPos = 0;
            }

            internal void Exit()
            {
                //Needed to use the size because you can add more Commands in the middle of the execution of a list
                _curPos = CommandList.Count;
            }

            internal void Branch(int index)
            {
                // Valid targets run from 0 to Count inclusive, where Count means the end of the
                // list. With Count 10, index 10 is accepted and 11 throws.
                if (index < 0 || index > CommandList.Count)
                    throw new ArgumentException(
                        String.Format("The local branch command goes outside the allowed range. The size of the List is {0}, branch wants to set position to {1}",
                        CommandList.Count, index));
                if (index == _curPos)
                    throw new ArgumentException(
                        "The local branch command goes outside the allowed range. A jump to the current command position is not allowed since this would certainly infinitely loop without any useful action.");

                //remove loops jumped back outside
                while (_loop.Count > 0 && _loop.Peek().LoopStartIndex > index)
                {
                    // Loops that started after the target are discarded, because the jump leaves
                    // them. For a loop started at 7, a branch to 3 drops it, while a loop started
                    // at 2 stays open.
                    _loop.Pop().MarkUnused();
                }

                _curPos = index;
            }

            internal void StartLoop(int loopUntil, int id)
            {
                _loop.Push(Loop.Create(_curPos, loopUntil, id));
            }

            internal void EndLoop(int id)
            {
                // The loop is found by ID, and any inner loops above it are dropped. An empty
                // stack afterwards means there was no matching start.
                while (_loop.Count > 0 && _loop.Peek().LoopId != id)
                    _loop.Pop().MarkUnused(); //if ids do not match. Either the loop was exited early, or we have nested loops. This can happen if the loop exit (break) is outside of the loop.
                if (_loop.Count == 0)
                    throw new InvalidOperationException("List format is not valid. Either there was no start of loop or there was a branch from outside the loop inside the loop.");
                
                Loop loop = _loop.Peek();

                loop.LoopCount++;
                // A negative LoopMax repeats forever. With LoopMax 3 the body runs three times:
                // after the third end LoopCount is 3, which is not below 3, so the loop is popped.
                if (loop.LoopCount < loop.LoopMax || loop.LoopMax < 0)
                {
                    // The position just after the LoopEnd command is saved so that ExitLoop can
                    // jump there directly.
                    loop.LoopEndIndex = _curPos;
                    _curPos = loop.LoopStartIndex;
                }
                else
                {
                    _loop.Pop().MarkUnused();
                }
            }

            internal void ExitLoop()
            {
                // ExitLoop always leaves the innermost open loop, whatever its ID.
                if (_loop.Count == 0)
                    throw new InvalidOperationException("LOOP_BREAK but not inside a loop.");

                Loop loop = _loop.Pop();

                int endIndex = loop.LoopEndIndex;

                // LoopEndIndex is set only once EndLoop has run at least once. Before that, the
                // matching LoopEnd must be found by scanning forward from the current position.
                if (endIndex != -1)
                {
                    _curPos = endIndex;
                    loop.MarkUnused();
                }
                else //LoopEnd not yet evaluated, jump to (first occurence of) it
                {
                    for (int i = _curPos; i < CommandList.Count; i++)
                    {
                        _valueReader.SetCommand(CommandList[i]);
                        if (CommandList[i].CmdCode == CommandCode.ListDefine_LoopEnd && _valueReader.AsInt32 == loop.LoopId)
                        {
                            _curPos = i + 1;
                            loop.MarkUnused();
                            return;
                        }
                    }
                    loop.MarkUnused(); //(in case we did not return) must be done here, before we throw!
                    throw new InvalidOperationException("There was no end of the loop.");
                }
            }

            public void Dispose()
            {
                Clear();
            }


            /// <summary>
            /// A pooled record of one open loop: start index, end index, pass count, maximum and
            /// ID. LoopEndIndex is -1 until the first EndLoop.
            /// </summary>
            private class Loop : IDisposable, IClearable
            {
                public void Dispose() { }

                /// <summary>
                /// Reuses a pooled instance and overwrites every field, so nothing from its
                /// previous use carries over.
                /// </summary>
                internal static Loop Create(int startIndex, int max, int id)
                {
                    Loop loop = _pool.GetOrCreate();
                    loop.init(startIndex, max, id);
                    return loop;
                }

                void init(int startIndex, int max, int id)
                {
                    LoopStartIndex = startIndex;
                    LoopEndIndex = -1;
                    LoopCount = 0;
                    LoopMax = max;
                    LoopId = id;
                }

                internal Loop()
                {
                    init(-1, 0, -1);
                }

                internal int LoopStartIndex;
                internal int LoopEndIndex;
                internal int LoopCount;
                internal int LoopMax;
                internal int LoopId;

                private static readonly ObjectPool<Loop> _pool = new (20);
                private const int _poolSize = 20;

                internal void MarkUnused() => _pool.InsertOrDispose(this);

                public void Clear()
                {
                    init(-1, 0, -1);
                }
            }

        }
        /// <summary>
        /// A stack element whose commands come from a list stored in ListManager.
        /// </summary>
        private class ListElement : StackElement
        {
            private static readonly ObjectPool<ListElement> _pool = new(_poolSize);
            private const int _poolSize = 40;

            private ListElement(){ }

            internal static ListElement Create(int listID)
            {
                ListElement e = _pool.GetOrCreate();

                // For an unknown ID the ListManager indexer throws KeyNotFoundException, which
                // ListStack.Push turns into ListNotFoundException.
                CommandList list = CommandManager.Instance.listManager[listID];
                list.SetExecuting();
                e.Init(listID, list);
                return e;
            }
            internal override void MarkUnused() => _pool.InsertOrDispose(this);

        }

        /// <summary>
        /// A stack element whose commands are the glyph list of one character from the active font.
        /// </summary>
        private class CharacterElement : StackElement
        {
            private static readonly ObjectPool<CharacterElement> _pool = new (_poolSize);
            private const int _poolSize = 40;

            private CharacterElement() { }

            internal static CharacterElement Create(char c)
            {
                CharacterElement e = _pool.GetOrCreate();

                // The ID is CharBaseStart plus the character code; 'A' (65) gives CharBaseStart +
                // 65. It has the internal bit set, so IsClientList is false and no idle event is
                // raised when it finishes.
                int id = ListManager.InternalListId_CharBaseStart + c;
                if (id < ListManager.InternalListId_CharBaseStart || id >= ListManager.InternalListId_CharBaseEnd)
                {
                    throw new InvalidDataException("The character is out of range!");
                }
                // The glyph list comes from the font manager rather than ListManager, so the ID
                // serves only to identify the element, for example in LastActiveList.
                CommandList list = CommandManager.Instance.fontManager.GetChar(c);
                list.SetExecuting();
                e.Init(id, list);
                return e;
            }
            internal override void MarkUnused() => _pool.InsertOrDispose(this);

        }
    }
}
