/*
 * Declares an attribute, usable only on classes, that records one adapter name passed to its
 * constructor.
 */
using System;

namespace OBNELIN.SPICE3.RTB.AdapterBoardExtensions
{
    [AttributeUsage(AttributeTargets.Class)]
    public class AdapterBoardExtensionAttribute : Attribute
    {
        /// <summary>
        /// Public and writable, so attribute usage may also set it as a named argument.
        /// </summary>
        public string AdapterName = null;

        public AdapterBoardExtensionAttribute(string adapterName)
        {
            this.AdapterName = adapterName;
        }
    }
}
