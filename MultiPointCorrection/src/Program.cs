/*
 * Entry point that picks a correction command from the first argument, compared without regard to
 * case, and runs it with all arguments.
 */
using System;

namespace MultiPointCorrection
{
    internal class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("\n\nMultiPointCorrection\n--------------------\n\n");

            var multi = new MultiPointCorrection(args);

            // Running with no arguments throws here.
            switch (args[0].ToLower())
            {
                case "applyerror":
                    // An empty subfield makes ApplyError correct the whole field.
                    multi.ApplyError(new double[] { });
                    break;
                case "applyerrorsubfield":
                    multi.ApplyErrorSubfield();
                    break;
                case "applybiterror":
                    multi.ApplyBitError();
                    break;
                // Unknown commands print a message and do nothing else.
                default:
                    Console.WriteLine("Unknown command.");
                    break;
            }
        }
    }
}
