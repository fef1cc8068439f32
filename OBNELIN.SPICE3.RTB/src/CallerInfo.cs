/*
 * Records the calling member name, source file path and line number, which the compiler fills in
 * through the caller-info attributes when Create is called without arguments. Equality compares
 * all three fields. The hash comes from the cached text name@file:line, which equal instances
 * share.
 */
namespace OBNELIN.SPICE3.RTB
{
    using System;
    using System.Runtime.CompilerServices;

    public class CallerInfo : IEquatable<CallerInfo>
    {
        public readonly string Name;
        public readonly string Path;
        public readonly int Line;

        public string ShortPath
        {
            get
            {
                // Cuts after the last slash or backslash, so paths with either separator are
                // shortened. With no separator, LastIndexOfAny returns -1 and the whole path is
                // returned.
                int index = this.Path.LastIndexOfAny(CallerInfo.Separators);
                return this.Path.Substring(index + 1);
            }
        }

        private string _string;

        private CallerInfo([CallerMemberName]string callerName = null, [CallerFilePath]string callerPath = null, [CallerLineNumber]int callerLine = default(int))
        {
            this.Name = callerName;
            this.Path = callerPath;
            this.Line = callerLine;
            this._string = null;
        }

        public static CallerInfo Create([CallerMemberName]string callerName = null, [CallerFilePath]string callerPath = null, [CallerLineNumber]int callerLine = default(int)) => new CallerInfo(callerName, callerPath, callerLine);

        public override string ToString() => this._string ?? (this._string = $"{this.Name}@{this.ShortPath}:{this.Line}");

        public override int GetHashCode() => this.ToString().GetHashCode();
      
        public override bool Equals(object obj) => this.Equals(obj as CallerInfo);
    
        public bool Equals(CallerInfo other) => (other != null) && (this.Line == other.Line) && (this.Name == other.Name) && (this.Path == other.Path);

        private static readonly char[] Separators = new[] { '\\', '/' };
    }
}
