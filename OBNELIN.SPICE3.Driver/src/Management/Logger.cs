/*
 * Writes error and info messages to the console through static methods on a non-instantiable
 * class.
 */
namespace OBNELIN.SPICE3.Driver.Management
{
    internal class Logger
    {
        private Logger(){
        }
        internal static void LogError(string e){
        // Prints the message after an "Error" prefix using a composite format string.
        System.Console.WriteLine("Error {0}",e);
        }
        internal static void LogInfo(string i){
            System.Console.WriteLine("Info: {0}",i);
        }
    }
}
