/*
 * Collects the text commands for the instrument link as static strings and builder methods. Most
 * builders format "NAME value TERMINATOR" with a space before the terminator, so ECMODE(1) gives
 * "ECMODE 1 \r\n". Bare names without a terminator are left for a caller to complete or to turn
 * into a query with MakeQuery. Constants that append TERMINATOR capture its value when the class
 * initializes, while builders read it on every call, so reassigning TERMINATOR later changes only
 * builder output.
 */
using System;
using NORRELIXInstrumentPool;

namespace DorviDor
{
    public class RemoteCommands
    {
        // Each command end up with a terminator. the number of semicolon is the number of data
        public static string TERMINATOR = "\r\n";
        public static string DELIMITER = ";";

        // What read and write command do I likely to read?
        public static string ADCCLK = "ADCCLK";


        // Clears Binary Data buffer
        public static string CLRBD = "CLRBD" + TERMINATOR;

        // Return one register value
        public static string GETREG = "$GETRR?";


        // a never ending stream of binary data
        //GETBDA 1 = start
        //GETBDA 0 = stop
        public static string STOPBINARYDATA = @"GETBDA 0" + TERMINATOR;
        /// <summary>
        /// Starts the binary stream; GETBINARYDATA_NOCR holds the same text without a terminator,
        /// for callers that add their own ending.
        /// </summary>
        public static string GETBINARYDATA = @"GETBDA 1" + TERMINATOR;
        public static string GETBINARYDATA_NOCR = @"GETBDA 1";
        public static string GETBDP = "GETBDP?" + TERMINATOR;

        //Returns a string "000088000000". the reading range is 1
        public static string MACADR = "MACADR";

        public static string IDN = "*IDN?" + TERMINATOR;
        /// <summary>
        /// Two prefixes for matching the identification reply; the second is shorter and so matches
        /// more replies.
        /// </summary>
        public static string IDN_HEADER = "SRS,EC100,0";
        public static string IDN_STRING = "SRS,EC";



        //---------
        // Control Item
        //--------
        public static string PRESET = "PRESET" + TERMINATOR;
        public static string PLINIT = "PLINIT" + TERMINATOR;

        public static string RAMPRT = "RAMPRT";
        public static string RAMPDT = "RAMPDT";
        public static string RAMPCM = "RAMPCM";
        public static string EASYCV = "RAMPCV";
        public static string RAMPCY = "RAMPCY";
        public static string RAMPEN = "RAMPEN";
        public static string RAMPRS = "RAMPRS";
        public static string PSTART = "PSTART";
        public static string RAMPPT = "RAMPPT";
        public static string RAMPST = "RAMPST";
        public static string RAMPPG = "RAMPPG";
        public static string PPROGM = "PPROGM";
        public static string SCANTP = "SCANTP";
        public static string SCANEM = "SCANEM";

        // For multicell
        public static string SETRG = "$SETRG";

        //------------
        // Main commands, properities
        //------------
        public static string ADDSCN(int value)
        {
            // For example, ADDSCN(5) gives "ADDSCN 5 \r\n". Every single-value builder below uses
            // this same layout.
            return string.Format("ADDSCN {0} {1}", value, TERMINATOR);
        }


        public static string AUTOTB(int value)
        {
            return string.Format("AUTOTB {0} {1}", value, TERMINATOR);
        }


        public static string BRENAB(int value)
        {
            return string.Format("BRENAB {0} {1}", value, TERMINATOR);
        }

        public static string CEENAB(int value)
        {
            return string.Format("CEENAB {0} {1}", value, TERMINATOR);
        }

        public static string CLBWTH(int value)
        {
            return string.Format("CLBWTH {0} {1}", value, TERMINATOR);
        }

        public static string CELIMT(int value)
        {
            return string.Format("CELIMT {0} {1}", value, TERMINATOR);
        }

        public static string CELIMV(int value)
        {
            return string.Format("CELIMV {0} {1}", value, TERMINATOR);
        }


        // Current Interrupt
        public static string CIDLAY(int value1, int value2)
        {
            // Both values appear in argument order: CIDLAY(10, 20) gives "CIDLAY 10 20 \r\n".
            return string.Format("CIDLAY {0} {1} {2}", value1, value2, TERMINATOR);
        }


        /// <summary>
        /// Current interrupt correction
        /// </summary>
        /// <param name="value"></param>
        public static string CICORR(int value)
        {
            return string.Format("CICORR {0} {1}", value, TERMINATOR);
        }

        /// <summary>
        /// Interrupt Period
        /// </summary>
        /// <returns></returns>
        public static string CIPERD(float value)
        {
            // string.Format without a culture uses the current culture, so the decimal separator
            // in the float follows machine settings; the same holds for PFBACK, PHOLDT and SMPPAR.
            return string.Format("CIPERD {0} {1}", value, TERMINATOR);
        }

        /// <summary>
        /// Interrupt Open
        /// </summary>
        public static string CIOPEN(int value)
        {
            return string.Format("CIOPEN {0} {1}", value, TERMINATOR);
        }

        /// <summary>
        /// Interrup Switch
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string DCNTRL(int value)
        {
            return string.Format("DCNTRL {0} {1}", value, TERMINATOR);
        }

        /// <summary>
        /// Diagnose mode
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string DIAGMD(int value)
        {
            return string.Format("DIAGMD {0} {1}", value, TERMINATOR);
        }

        public static string ECMODE(int value)
        {
            return string.Format("ECMODE {0} {1}", value, TERMINATOR);
        }

        public static string EADCRG(int value)
        {
            return string.Format("EADCRG {0} {1}", value, TERMINATOR);
        }

        public static string IRANGE(ushort index)
        {
            return string.Format("IRANGE {0} {1}", index, TERMINATOR);
        }

        public static string IRENAB(ushort index)
        {
            return string.Format("IRENAB {0} {1}", index, TERMINATOR);
        }

        public static string IRNAUT(ushort index)
        {
            return string.Format("IRNAUT {0} {1}", index, TERMINATOR);
        }

        public static string IRTYPE(ushort index)
        {
            return string.Format("IRTYPE {0} {1}", index, TERMINATOR);
        }

        public static string LPFILE(int index)
        {
            return string.Format("LPFILE {0} {1}", index, TERMINATOR);
        }

        public static string LPFILI(int index)
        {
            return string.Format("LPFILI {0} {1}", index, TERMINATOR);
        }

        public static string EADCFL(int index)
        {
            return string.Format("EADCFL {0} {1}", index, TERMINATOR);
        }

        public static string IADCFL(int index)
        {
            return string.Format("IADCFL {0} {1}", index, TERMINATOR);
        }

        public static string NULCMD(string str)
        {
            // Built by concatenation, so unlike the formatted builders there is no space before
            // the terminator: NULCMD("X") gives "NULCMD X\r\n".
            return "NULCMD " + str + TERMINATOR;
        }

        public static string PDATAP(ushort index, int value)
        {
            // The index comes first, then the value.
            return string.Format("PDATAP {0} {1} {2}", index, value, TERMINATOR);
        }

        public static string PFBACK(double value)
        {
            return string.Format("PFBACK {0} {1}", value, TERMINATOR);
        }

        public static string PHOLDT(int step, double time)
        {

            if (time == 0)
            {
                // A time of exactly zero yields an empty string, so appending the result adds no
                // hold command for that step.
                return string.Empty;
            }
            else
            {
                return string.Format("PHOLDT {0} {1} {2}", step, time, TERMINATOR);
            }
        }

        public static string PLIMIT(uint steps)
        {
            return string.Format("PLIMIT {0} {1}", steps, TERMINATOR);
        }

        public static string PSTEPS(int value)
        {
            return string.Format("PSTEPS {0} {1}", value, TERMINATOR);
        }

        public static string ROTATE(int value)
        {
            return string.Format("ROTATE {0} {1}", value, TERMINATOR);
        }

        public static string SMPPAR(double dsr, int avg)
        {
            // The text starts with "$SMPRT" rather than the method's name, followed by dsr and
            // then avg.
            return string.Format("$SMPRT {0} {1} {2}", dsr, avg, TERMINATOR);
        }

        public static string VERBMD(int value)
        {
            return string.Format("VERBMD {0} {1}", value, TERMINATOR);
        }

        //[Parameters] plimit, psteps, pfback
        public static int CVPARAM = 0;
        public static int LSVPARAM = 1;
        public static int INFHOLD = 2;
        public static int TIMEDHOLD = 3;
        public static int ARMCV = 4;
        public static int ARMLSV = 5;
        public static int PROTOCOL_2 = 2;
        /// <summary>
        /// The three timeouts share one value but are separate fields, so each can be changed on
        /// its own.
        /// </summary>
        public static int TIMEOUT = 3000;
        public static int FIRMWARE_TIMEOUT = 3000;
        public static int EXPERIMENT_TIMEOUT = 3000;

        /// <summary>
        /// Builds a query by keeping the text before the first space and appending "?" and the
        /// delimiter. MakeQuery(CLBWTH(3)) gives "CLBWTH?\r\n" and MakeQuery(RAMPRT) gives
        /// "RAMPRT?\r\n". The default delimiter is a literal, not TERMINATOR.
        /// </summary>
        public static string MakeQuery(string command, string delimeter = "\r\n")
        {
            string result = string.Empty;

            int index = command.IndexOf(' ');
            // A command with no space is kept whole, so a terminated one such as PRESET would give
            // "PRESET\r\n?\r\n".
            if (index < 0)
            {
                result = command;
            }
            else
            {
                result = command.Substring(0, index);
            }
            result = result + "?" + delimeter;
            return result;
        }

        //$EISRST
        //        $DEISRST?
        //Implemented Devices
        //Reset all devices to their default values.
        public static string EISRST = "EISRST";

        //$EISOUT[0|1]
        //        $EISOUT?
        //Implemented Devices
        //Send EIS data. 1: Output bin units. 0: Output re,im. Empty: Skip sending.
        public static string EISOUT = "EISOUT";
    }
}
