/*
 * Reads the pending error from an instrument in two steps: an error-list query returns a numeric
 * code, and a nonzero code is sent back with a decode query to fetch its text. Callers set
 * Instrument first. QueryError returns the code, and the text stays in ErrorMessage until the next
 * call clears it.
 */
using System;

namespace DorviDor
{
    internal class CErrorHandler
    {
        private static string ERRLIST = "errlst?";
        private static string ERRDCD = "errdcd?";
        private static int[] Bits = { 1, 2, 4, 8, 16, 32, 64, 128, };
        private string[] table ={"",
                                 "",
                                 "Query Error",
                                 "Device Error",
                                 "Command Error",
                                 "User request",
                                 "Power",
                                 "",
                                 ""};
        private string _errorMessage = "";
        public string ErrorMessage { get { return _errorMessage; } }

        private ECInstrument _instrument;
        public ECInstrument Instrument { set { _instrument = value; } }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public CErrorHandler()
        {
        }

        /// <summary>
        /// Query Error
        /// </summary>
        public int QueryError()
        {
            // With no instrument or no active link this returns 0 without touching ErrorMessage,
            // so the previous text is kept.
            if (_instrument == null || _instrument.ActiveLink == null)
                return 0;
            try
            {
                string data = string.Empty;
                int errCode = 0;
                // If this query fails, errCode stays 0 and the call reports no error. A reply that
                // isn't an integer makes int.Parse throw.
                if (_instrument.QueryCommand(ERRLIST + RemoteCommands.TERMINATOR, ref data, RemoteCommands.TIMEOUT))
                {
                    errCode = int.Parse(data);
                }

                _errorMessage = string.Empty;

                if (errCode != 0)
                {
                    // For a reply of "5" this sends "errdcd? 5" followed by the terminator, and
                    // data is reused to receive the decoded text.
                    if (_instrument.QueryCommand(ERRDCD + " " + errCode.ToString() + RemoteCommands.TERMINATOR, ref data, RemoteCommands.TIMEOUT))
                        _errorMessage = data;
                    else
                        _errorMessage = "Couldn't to decode error message:" + errCode.ToString();
                }

                return errCode;
            }
            catch (Exception e)
            {
                // Any exception, including a parse failure, is reported as -1 with the exception
                // text as the message.
                _errorMessage = e.Message;
                return -1;
            }
        }

    }
}
