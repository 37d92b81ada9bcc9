/*
 * Builds the text of the field calibration queries. The numbered builders put their arguments
 * after "?" and end with a space and TERMINATOR, and MakeQuery turns a bare command into a query.
 */
using System;

namespace DorviDor
{
    public class FieldCalCommands
    {

        public static string TERMINATOR = "\r\n";
        public static string DELIMITER = ";";
        public static string FCLPO(int value)
        {
            return string.Format("$FCLPO? {0} {1}", value, TERMINATOR);
        }

        public static string FCLPI(int value)
        {
            return string.Format("$FCLPI? {0} {1}", value, TERMINATOR);
        }

        public static string FCBEG(int value)
        {
            return string.Format("$FCBEG? {0} {1}", value, TERMINATOR);
        }

        public static string FCEND( int value)
        {
            return string.Format("$FCEND? {0} {1}", value, TERMINATOR);
        }

        /// <summary>
        /// Arguments go in the order step, outer, inner: FCLOP(1, 2, 3) gives "$FCLOP? 1 2 3 \r\n".
        /// </summary>
        public static string FCLOP(  int step, int outStep, int inStep)
        {
            return string.Format("$FCLOP? {0} {1} {2} {3}", step, outStep, inStep, TERMINATOR);
        }

        public static string FCOPN = "$FCOPN";
        public static string FCCLO = "$FCCLO";
        public static string FCCSTP = "$FCSTP";

        /// <summary>
        /// Keeps only the text before the first space, so MakeQuery("$FCOPN") gives "$FCOPN?\r\n"
        /// and any arguments after a space are dropped.
        /// </summary>
        public static string MakeQuery(string command, string delimeter="\r\n")
        {
            string querycom = string.Empty;
            int nWhiteSpace = command.IndexOf(' ');
            if (nWhiteSpace < 0)
            {
                querycom = command;
            }
            else
            {
                querycom = command.Substring(0, nWhiteSpace);
            }
            querycom = querycom + "?" + delimeter;
            return querycom;
        }
    }
}
