/*
 * Models the commands a remote client can send: RemoteCommand is a bare name, parameter list and
 * remark, while RemoteClientCommand adds parsed argument values, validation and help text. Once
 * assigned, Values always ends with the "eol" marker, and the count check, the named-pair reader
 * and the error text all count that trailing entry. NamedParameter switches a command between a
 * fixed argument count and a variable tail of name/value pairs, so it should be set before
 * IsParamCountValid, ErrorMessage or GetNamedParameter are read.
 */
using System;
using System.Collections.Generic;

namespace RemoteClient
{
    /// <summary>
    /// Plain command description; IsCommand ignores case but throws if Name was never set.
    /// </summary>
    public class RemoteCommand
    {
        public string Name { get; set; }
        public string[] Parameter { get; set; }
        public string Remark { get; set; }
        internal bool IsCommand(string commandToCheck)
        {
            return Name.Equals(commandToCheck, StringComparison.OrdinalIgnoreCase);
        }
    }
    internal class RemoteClientCommand
    {
        /// <summary>
        /// Where a command is handled; any value except unknown makes IsKnownCommand true.
        /// </summary>
        internal enum CommandType
        {
            local,
            remote,
            @event,
            unknown
        }
        /// <summary>
        /// Indicates the beginning of the named parameters and the end of the unnamed parameters
        /// </summary>
        internal const string _parameterEOL = "eol";
        private string _name;
        public string Name
        {
            get { return _name; }
            // Names are stored lowercased so the substring search in ContainsString compares
            // against lowercase text; assigning null throws at ToLower.
            set { _name = value.ToLower(); }
        }
        public string[] Parameter { get; set; } = Array.Empty<string>();
        public string[] OptionallyParameter { get; set; } = Array.Empty<string>();
        private string[] _values = Array.Empty<string>();
        internal string[] Values
        {
            get { return _values; }
            set
            {
                // Guarantees a trailing "eol": ["a","b"] becomes ["a","b","eol"], an empty array
                // becomes ["eol"], and a value already ending in "eol" or "EOL" is kept, so
                // repeated assignment never adds a second marker. The default empty array has no
                // marker until this setter runs.
                _values = value;
                if( ( _values.Length == 0 ) ||
                    ( ! _values[ _values.Length - 1 ].Equals( _parameterEOL, StringComparison.OrdinalIgnoreCase ) ) )
                {
                    List<string> newParameter = new(_values);
                    newParameter.Add( _parameterEOL );
                    _values = newParameter.ToArray();
                }
            }
        }
        public string Remark { get; set; }
        /// <summary>
        /// Handler that receives the command itself as its argument.
        /// </summary>
        internal Action<RemoteClientCommand> Call { get; set; }
        internal string[] Sample { get; set; } = Array.Empty<string>();
        internal CommandType Type { get; set; } = CommandType.remote;
        /// <summary>
        /// For a command with varying number of parameters necessary
        /// Value will be set after check parameter string
        /// </summary>
        public int NamedParameter { get; internal set; } = -1;
        /// <summary>
        /// Reads alternating key/value entries from index NamedParameter, stopping before a pair
        /// would run past the end, so the final "eol" is never read as a key. A pair whose key
        /// equals the given key, ignoring case, is not returned; its value becomes the prefix of
        /// every later pair. Example: NamedParameter 0, Values ["group","A","x","1","eol"], key
        /// "group" gives [("A","x","1")]. An empty key returns every pair with an empty prefix.
        /// NamedParameter must be 0 or more here.
        /// </summary>
        internal (string prefix, string key, string value)[] GetNamedParameter( string key )
        {
            List<(string prefix,string key,string value)> results = new();
            string prefix = string.Empty;

            for( int i = NamedParameter; i < Values.Length - 1; i += 2 )
            {
                string key1 = Values[i];
                string val = Values[i + 1];
                if(!string.IsNullOrEmpty(key) && key1.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    prefix = val;
                }
                else
                {
                    results.Add( (prefix, key1, val) );
                }
            }
            return results.ToArray();
        }
        internal bool IsCommand(string commandToCheck)
        {
            if(Name.Equals(commandToCheck, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }
        internal bool IsExit
        {
            get
            {
                return Name.Equals( "exit", StringComparison.OrdinalIgnoreCase );
            }
        }
        internal bool IsConnect
        {
            get
            {
                return Name.Equals( "connect", StringComparison.OrdinalIgnoreCase );
            }
        }
        internal bool IsDisConnect
        {
            get
            {
                return Name.Equals( "disconnect", StringComparison.OrdinalIgnoreCase );
            }
        }
        internal bool IsValid
        {
            get
            {
                return IsKnownCommand && IsParamCountValid;
            }
        }
        internal bool IsKnownCommand
        {
            get
            {
                return Type != CommandType.unknown;
            }
        }
        internal bool IsParamCountValid
        {
            get
            {
                // fixed number of parameters
                if( NamedParameter == -1 )
                {
                    // only mandatory "Parameter"
                    if( OptionallyParameter.Length == 0 )
                    {
                        // The count includes the appended "eol", so Values ["x","eol"] matches a
                        // Parameter list of two entries.
                        return ( Parameter.Length == Values.Length );
                    }
                    // mandatory and optional
                    else
                    {
                        // Accepts any count from Parameter.Length up to Parameter.Length plus
                        // OptionallyParameter.Length, both ends included.
                        return Values.Length >= Parameter.Length &&
                            ! ( Values.Length > Parameter.Length + OptionallyParameter.Length );
                    }
                }
                // variable number with name alternating
                else
                {
                    // After the first NamedParameter positional values, the entries before the
                    // final "eol" must form whole pairs: NamedParameter 1 with ["p","k","v","eol"]
                    // gives 4-1-1 = 2, even, so valid; dropping "v" gives 1, odd, so invalid.
                    return ( Values.Length - 1 - NamedParameter ) % 2 == 0 ;
                }
            }
        }
        internal string ErrorMessage
        {
            get
            {
                // Stays empty when the command is known and its count is valid.
                string message = string.Empty;
                if(IsKnownCommand)
                {
                    if( !IsParamCountValid)
                    {
                        // check for parameter only
                        if( NamedParameter < 0 )
                        {
                            message = $"Command '{Name}' needs {Parameter.Length} current length = {Values.Length}. ";
                            message += "\nParameter\n";
                            for( int i = 0; i < Parameter.Length; i++ )
                            {
                                // Missing values show as "?" so every mandatory parameter appears
                                // in the text.
                                string res = Values.Length > i ? Values[i] : "?";
                                message += $"{ Parameter[i] } = { res }\n";
                            }
                        }
                        else
                        {
                            message = $"Command '{ Name }' wrong number of arguments!\nCurrent parameter:\n ";
                            if( NamedParameter > 0 )
                            {
                                message += "Parameter:\n";
                                for( int i = 0; i < NamedParameter; i++ )
                                {
                                    string res = Values.Length > i ? Values[i] : "?";
                                    message += $"{ Parameter[ i ] } = { res }\n";
                                }
                            }
                            message += "\nName,Value tuple:\n";
                            // Lists all remaining entries as pairs, so the trailing "eol" appears
                            // either as a key or as a value.
                            for( int i = NamedParameter; i < Values.Length; i += 2 )
                            {
                                string res = Values.Length > i ? Values[ i ] : "?";
                                string value = Values.Length > i + 1 ? Values[ i + 1] : "?";
                                message += $"{ res } = { value }\n";
                            }

                        }
                    }

                }
                else
                {
                    message = $"Command '{Name}' is unknown!";
                }
                return message;
            }
        }
        /// <summary>
        /// Tries an exact name match ignoring case, then a substring of the lowercased name, then
        /// of the lowercased remark if present. The substring checks use search as given, so a
        /// search containing capitals can only match through the exact name test.
        /// </summary>
        internal bool ContainsString(string search)
        {
            bool result = IsCommand(search);
            if(result )
            {
                return result;
            }
            result = Name.ToLower().Contains(search);
            if(result)
            {
                return result;
            }
            if( ! string.IsNullOrEmpty(Remark))
            {
                result = Remark.ToLower().Contains( search );
                if( result )
                {
                    return result;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the name and all values joined by commas, marker included, e.g.
        /// "connect,host,eol".
        /// </summary>
        internal string ToString()
        {
            var sb= string.Join(",", Values);
            return $"{Name},{sb}";
        }
    }
}
