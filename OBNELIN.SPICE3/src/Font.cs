using System;
using System.Collections.Generic;
using System.Text;

namespace OBNELIN.SPICE3 {
	/// <summary>
	/// Represents a text font.
	/// </summary>
	[Serializable]
	public class Font {
		/// <summary>
		/// Table with characters and correspondent subsampling show commands.
		/// </summary>
		private Dictionary<char, List<Command>> Chartable { get; set; }

		/// <summary>
		/// Unique identifier of the font.
		/// </summary>
		public readonly int ID;

		/// <summary>
		/// Creates a new <see cref="Font"/> with specified <paramref name="id"/>. Id must be an int >= 0.
		/// </summary>
		/// <param name="id">new font ID</param>
		public Font(int id) {
			if (id < 0) {
				throw new ArgumentException("The font id has to be >= 0");
			}
			this.ID = id;
			Chartable = new Dictionary<char, List<Command>>();
		}

		/// <summary>
		/// Adds a character and its corresponding subsampling show command to the font.
		/// </summary>
		/// <param name="id">character to be added</param>
		/// <param name="list">subsampling show command</param>
		public void AddChar(char id, List<Command> list) {
			// Assignment replaces any list already stored for the character instead of throwing on
			// a duplicate.
			Chartable[id] = list;
		}

		/// <summary>
		/// Removes the specified character from the font.
		/// </summary>
		/// <param name="id">character to be removed</param>
		public void RemoveChar(char id) {
			Chartable.Remove(id);
		}

		/// <summary>
		/// Gets the subsampling show command associated with the specified character.
		/// </summary>
		/// <param name="id">character</param>
		/// <returns>associated extended subsampling command</returns>
		public List<Command> GetChar(char id) {
			try {
				return Chartable[id];
			} catch (Exception e) {
				// The original exception text is kept in the message because the new exception
				// carries no inner exception.
				throw new KeyNotFoundException(string.Format("This font does not contain a commandList for character {0}.{1}{2}", id, Environment.NewLine, e.ToString()));
			}
		}

		/// <summary>
		/// Gets all chars contained in the font
		/// </summary>
		public Dictionary<char, List<Command>>.KeyCollection GetCharList() {
			return Chartable.Keys;
		}

		/// <summary>
		/// Removes all chars in this font.
		/// </summary>
		public void Clear() {
			Chartable.Clear();
		}

		/// <summary>
		/// Creates a string from the chars in this font.
		/// </summary>
		/// <returns>String containing the serialized font.</returns>
		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("ID: {0}", ID);
			sb.AppendLine();
			// Command texts are written one after another with no separator between commands.
			foreach (var key in Chartable.Keys) {
				sb.AppendFormat("Char {0}: ", key);
				sb.AppendLine();
				for (int i = 0; i < Chartable[key].Count; i++) {
					sb.Append(Chartable[key][i].ToString());
				}
			}
			return sb.ToString();
		}
	} // class Font
}
