using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Pelbenor.Mailing
{
    /// <summary>
    /// Logger-klasse, som kun skriver til loggfil. 
    /// </summary>
    static class Logger
    {
        static string ErrFilePath
        {
            get
            {

                // One shared log file per user profile; every MailService instance appends to the
                // same file.
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MailingErrorLog.txt";
            }

        }
        /// <summary>
        /// Skriv en enkel debug-melding til filen
        /// </summary>
        /// <param name="sf">Calling StackFrame (må fylles ut i kallet med new StackFrame()</param>
        /// <param name="message">Loggmelding</param>
        public static void LogMessage(StackFrame sf, string message)
        {
            // Any failure to write the log is swallowed, so logging can never make a send fail or
            // throw to the caller.
            try
            {

                using (FileStream fs = new FileStream(ErrFilePath, FileMode.Append, FileAccess.Write))
                using (StreamWriter bw = new StreamWriter(fs, Encoding.Default))
                {
                    // sf may be null; the helper then returns placeholder names instead of
                    // throwing.
                    string[] sfInfo = p_GetStackFrameInfo(sf);

                    string location = String.Format("Location: {0}.{1} - {2}", sfInfo[0], sfInfo[1], sfInfo[2]);
                    string errorMessage = String.Format("{0}: {1} | Message: {2} ", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), location, message);

                    bw.WriteLine(errorMessage);
                }
            }
            catch
            {
                //Feil i skriving til logg er ikke kritisk.
            }
        }
        public static void LogError(Exception ex, StackFrame sf, string additionalInfo = "")
        {
            try
            {

                using (FileStream fs = new FileStream(ErrFilePath, FileMode.Append, FileAccess.Write))
                using (StreamWriter bw = new StreamWriter(fs, Encoding.Default))
                {
                    string[] sfInfo = p_GetStackFrameInfo(sf);

                    string location = String.Format("Location: {0}.{1} - {2}. {3}", sfInfo[0], sfInfo[1], sfInfo[2], additionalInfo);


                    // ex may be null, in which case "No exception" is written instead of a
                    // message.
                    string errorMessage = String.Format("{0}: {1} | Exception: {2} | InnerException: {3}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), location, ex != null ? ex.Message : "No exception", ex != null && ex.InnerException != null ? ex.InnerException.Message : "No inner exception");

                    bw.WriteLine(errorMessage);



                }
            }
            catch
            {
                //Feil i skriving til logg er ikke kritisk. 
            }


        }
        #region private

        /// <summary>
        /// Always returns three entries (namespace, class, method with parameters), so callers can
        /// index 0 to 2 without checks.
        /// </summary>
        private static string[] p_GetStackFrameInfo(StackFrame sf)
        {
            //default-array som settes til å ha gyldige, informative verdier i tilfellet der reflection av StackFrame kaster exceptions (typisk hvis sf er null)
            string[] info = new string[] { "NamespaceNotFound", "ClassNotFound", "MethodNotFound" };
            if (sf == null) { return info; }
            try
            {
                // DeclaringType can be null for some methods; the catch keeps whatever defaults
                // are not yet overwritten.
                info[0] = sf.GetMethod().DeclaringType.Namespace;
                info[1] = sf.GetMethod().DeclaringType.Name;
                StringBuilder sb = new StringBuilder();
                sb.Append(sf.GetMethod().Name + " (");
                foreach (var p in sf.GetMethod().GetParameters())
                {
                    sb.Append(String.Format("{0}({1}) ", p.Name, p.ParameterType));
                }

                sb.Append(")");

                info[2] = sb.ToString();
            }
            catch
            {
                //retunerer default
            }

            return info;
        }
        #endregion//private
    }
}
