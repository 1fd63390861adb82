/*
 * Appends one tab-separated line per call to a daily text file in a folder under the user's
 * application-data directory, creating the folder chain and the file on first use. AddError is the
 * same call with the error flag set. Carriage returns and line feeds in the message and data are
 * turned into spaces so that each entry stays on one line. Any failure while writing is swallowed,
 * so logging never throws into its caller.
 */
using System;
using System.IO;


namespace RequestGenerator
{
    class Log
    {
        public static void AddError(String operation, String message, String data = "")
        {
            Log.Add(operation, message, data, true);
        }

        /// <summary>
        /// Each CR and each LF becomes its own space, so "a\r\nb" comes out as "a  b" with two
        /// spaces.
        /// </summary>
        private static String ReplaceCRLF(String text)
        {
            text = text.Replace("\r", " ");
            text = text.Replace("\n", " ");
            return text;
        }

        public static void Add(String operation, String message, String data = "", Boolean iserror = false)
        {
            // skip writing aborted message ("Thread was being aborted.")
            if (message == "Thread was being aborted.")
                return;

            try
            {
                String appfullfoldername = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "E-IXSABEX DRAVONIA Request Generator");

                if (!Directory.Exists(appfullfoldername))
                    Directory.CreateDirectory(appfullfoldername);

                String logfolder = Path.Combine(appfullfoldername, "Log");

                if (!Directory.Exists(logfolder))
                    Directory.CreateDirectory(logfolder);

                // One file per local calendar day, named year-month-day, so entries from one day
                // share a file and a new file starts after midnight.
                String logfile = Path.Combine(logfolder, DateTime.Today.ToString("yyyy-MM-dd") + ".txt");
                if (!File.Exists(logfile))
                {
                    // The stream returned by Create is closed at once, so AppendText below can
                    // open the same file.
                    File.Create(logfile).Close();
                }
                using (StreamWriter sw = File.AppendText(logfile))
                {
                    if (!iserror)
                        sw.Write("Info\t");
                    else
                        sw.Write("Error\t");

                    sw.Write("Operation: " + operation + "\t");
                    sw.Write("Time: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + "\t");
                    sw.Write("Message: " + Log.ReplaceCRLF(message) + "\t");
                    // When data is empty the Data column is left out, so such entries have only
                    // three columns.
                    if (data != "")
                        sw.Write("Data: " + Log.ReplaceCRLF(data) + "\t");
                    // Ends the entry with a trailing space and a line break.
                    sw.WriteLine(" ");
                    sw.Flush();
                    sw.Close();
                }
            }
            catch(Exception)
            {
                // ignore errors when writing logs
            }
        }
    }
}
