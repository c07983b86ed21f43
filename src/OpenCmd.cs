using System.Text.RegularExpressions;

namespace Nit.OpenConnector3
{
    /// <summary>
    /// Frames del protocollo OPEN scambiati con il gateway.
    /// </summary>
    public static class OpenCmd
    {
        // ---------------------------------------------------------------
        #region Constants
        public const string ACK = "*#*1##";
        public const string ID_SEQ_START_SESSION_CMD = "*99*0##";   // sessione comandi
        public const string ID_SEQ_START_SESSION_MON = "*99*1##";   // sessione monitor
        #endregion

        // ---------------------------------------------------------------
        #region Members
        static Regex regexSeq1 = new Regex("^\\*#(?<Digits>\\d+)##$", RegexOptions.Compiled);
        #endregion

        // ---------------------------------------------------------------
        #region Methods

        /// <summary>
        /// Vero se il frame è la richiesta di password del gateway (*#cifre##).
        /// </summary>
        public static bool IsID_SEQ1(string frame)
        {
            return regexSeq1.IsMatch(frame);
        }

        /// <summary>
        /// Estrae le cifre della richiesta di password.
        /// </summary>
        public static string ExtractDigitsFromSeq1(string frame)
        {
            return regexSeq1.Match(frame).Groups["Digits"].Value;
        }

        /// <summary>
        /// Risposta alla richiesta di password.
        /// </summary>
        public static string ID_SEQ2(string pwdOpen)
        {
            return string.Format("*#{0}##", pwdOpen);
        }
        #endregion
    }
}
