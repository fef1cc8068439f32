/*
 * A method attribute recording one CommandCode; AllowMultiple lets a method carry several. The
 * acronym constructor casts numerically, so it relies on both enums sharing values.
 */
using System;

namespace OBNELIN.SPICE3.CommandConverter
{
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class CommandPostConverterAttribute : Attribute
	{
		public CommandCode CommandCode { get; private set; }

		public CommandPostConverterAttribute(CommandCode commandCode)
		{
			CommandCode = commandCode;
		}

		public CommandPostConverterAttribute(CommandCodeAcronym commandCodeAcronym)
		{
			CommandCode = (CommandCode)commandCodeAcronym;
		}
	}
}
