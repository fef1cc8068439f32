/*
 * Keeps, for each label name, the command index where the label is declared and the command
 * indices that refer to it. Declarations and references may arrive in either order; a reference to
 * an unknown name creates an entry with no target yet. The Adjust methods keep all stored indices
 * in step as commands are inserted, removed or reversed. Resolve must run last, on the finished
 * CommandList, to check every label and write its target index into each referring command.
 */
using System.Collections.Generic;

namespace OBNELIN.SPICE3.ClientLib
{
    internal class LabelPositionInfo
    {
        /// <summary>
        /// Null means the label has been referenced but not yet declared.
        /// </summary>
        public int? Target { get; set; }
        public List<int> References { get; set; }

        public LabelPositionInfo(int? position)
        {
            this.Target = position;
            this.References = new List<int>();
        }

        public LabelPositionInfo(int? position, List<int> references)
        {
            this.Target = position;
            this.References = references;
        }

    }

    internal class LabelList : Dictionary<string, LabelPositionInfo>
    {
        /// <summary>
        /// Fills in the target of an entry created earlier by a forward reference, but throws if
        /// the label already has a target.
        /// </summary>
        internal void AddDeclaration(string name, int position) 
        {
            if (this.ContainsKey(name)) 
            {
                if (this[name].Target!=null) throw new System.ArgumentException(string.Format("Label '{0}' is already defined.", name));
                this[name].Target = position;
            }
            else
            {
                this[name] = new LabelPositionInfo(position);
            }
        }

        internal void AddReference(string name, int refpos)
        { 
            if (!this.ContainsKey(name))
            { 
                this[name] = new LabelPositionInfo(null,new List<int>());
            }
            this[name].References.Add(refpos);
        }

        internal void RemoveReference(string name, int refpos)
        {
            if (!this.ContainsKey(name))
            {
                return;
            }
            // List.Remove drops only the first matching index, so a duplicate reference at the
            // same position remains.
            this[name].References.Remove(refpos);
        }

        /// <summary>
        /// A positive count shifts targets and references at or after index forward; a negative
        /// count shifts them back. Example: removing 2 at index 3 drops references 3 and 4 and
        /// moves reference 6 to 4. A null target compares false and stays null.
        /// </summary>
        private void AdjustForInsertOrRemove(int index, int count)
        {
            foreach (var entry in this)
            {
                //Adjust targets
                if (entry.Value.Target >= index)
                {
                    entry.Value.Target += count;
                }

                //Adjust references
                var refs = entry.Value.References;
                for (int i = 0; i < refs.Count; i++)
                {
                    // On removal, every reference inside the removed range is dropped, and i-- keeps
                    // the loop from skipping the next item.
                    if ((count < 0) && (refs[i] >= index) && (refs[i] < index - count))
                    {
                        refs.RemoveAt(i);
                        i--;
                    }
                    else if (refs[i] >= index)
                    {
                        refs[i] += count;
                    }
                }
            }
        }
        public void AdjustForInsert(int index, int count = 1)
        {
            AdjustForInsertOrRemove(index, +count);
        }
        public void AdjustForRemove(int index, int count = 1)
        {
            AdjustForInsertOrRemove(index, -count);
        }

        /// <summary>
        /// Example with count 10: a target at 2 moves to 7, and a reference at 9 moves to 0.
        /// </summary>
        public void AdjustForReverse(int count)
        { 
            foreach (var entry in this)
            { 
                if (entry.Value.Target!=null)
                {
                    // Mirrors by count, the number of commands: index i lands at count-1-i.
                    entry.Value.Target = ((count - 1) - entry.Value.Target);
                }
                for (int i = 0; i < entry.Value.References.Count;i++ )
                { 
                    entry.Value.References[i] = (count - 1) - entry.Value.References[i];
                }
            }
        }

        /// <summary>
        /// Stops with ListLabelException at the first undefined label, out-of-range index or
        /// reference from a command that cannot carry a jump target.
        /// </summary>
        public void Resolve(CommandList commandList)
        {
            foreach (var entry in this)
            {
                //No label declaration found or target beyond end of list?
                if (entry.Value.Target == null)
                {
                    string msg = string.Format("Label '{0}' not defined", entry.Key);
                    if (entry.Value.References.Count>0)
                    {
                        int cmdIdx = entry.Value.References[0];
                        // The message names the first referring command, e.g. "Label 'x' not
                        // defined (referenced from 'CCA_JUMP' at 4)."
                        msg += string.Format(" (referenced from '{0}' at {1})",commandList[cmdIdx].CmdCode.ToString(), cmdIdx);
                    }
                    msg += ".";
                    throw new ListLabelException(msg);
                }
                if (entry.Value.Target >= commandList.Count)
                {
                    throw new ListLabelException(string.Format("Label '{0}' target beyond end of list. ", entry.Key));
                }

                //Resolve all references
                foreach (var idx in entry.Value.References)
                {
                    //Label referenced from beyond list end?
                    if (idx >= commandList.Count)
                    {
                        throw new ListLabelException(string.Format("Label '{0}' referenced from beyond end of list. ", entry.Key));
                    }

                    switch(commandList[idx].CmdCode)
                    { 
                        case (CommandCode)CommandCodeAcronym.CCA_JUMP:
                        case (CommandCode)CommandCodeAcronym.CCA_JUMP_CONDITIONAL:
                        case (CommandCode)CommandCodeAcronym.CCA_BOOLEAN_JUMP:
                        case (CommandCode)CommandCodeAcronym.CCA_CASE_ABS:
                        case (CommandCode)CommandCodeAcronym.CCA_DEFAULT_ABS:
                            using (var cw = new CommandValueReader(commandList[idx]))
                            {
                                cw.AsInt32 = entry.Value.Target.Value; //Replace reference with real intListOffset
                            }
                            break;
                        default:
                            throw new ListLabelException(string.Format("Label '{0}' apparently referenced from invalid '{1}' at {2}.", entry.Key, commandList[idx].CmdCode.ToString(), idx));
                    }
                }
            }
        }
    }
}
