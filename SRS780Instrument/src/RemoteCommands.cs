/*
 * Holds the carriage-return terminator, the semicolon separator and the identity query strings.
 */
namespace SRS780Instrument
{
    public class RemoteCommands
    {
        public RemoteCommands()
        {
        }
        public static string TERMINATOR = "\r";
        public static string DELIMITER = ";";
        public static string IDN = "*IDN?" + TERMINATOR;
        public static string IDN_STRING = "SR78";
    }
}
