using System;
using System.IO;

namespace ZENVIVIK
{
    /// <summary>
    /// Debug logging is a no-op unless PrintDebug is set to true before CreateDebug is called.
    /// </summary>
    public static class clsDebug
    {
        // ********************************************************************
        //  Create a Debug File
        //  CreateDebug()
        // ********************************************************************
            
        private static string FilePath;
        public static bool PrintDebug = false;

        /// <summary>
        /// Create the Debug File
        /// </summary>
        public static void CreateDebug()
        {
            // Do not create debug if PrintDebug is set to False

            if (!PrintDebug)
            {
                return;
            }

            try
            {
                // The log always goes to the same file in the user temp folder and is truncated on
                // each call.
                FilePath = Path.GetTempPath() + "SRS_Performance.txt";
                StreamWriter oSW = new StreamWriter(FilePath, false);
                oSW.Close();
                oSW = null;
            }
            catch (Exception exDebug)
            {
                throw exDebug;
            }
        }

        // ********************************************************************
        //  Write to the Debug File
        //  WriteDebug()
        // ********************************************************************

        /// <summary>
        /// Write data in the Debug File
        /// </summary>
        /// <param name="Text1"></param>
        /// <param name="Text2"></param>
        public static void WriteDebug(string Text1, string Text2)
        {
            if (!PrintDebug)
            {
                return;
            }

            try
            {
                // FilePath is set only by CreateDebug; if PrintDebug is turned on without calling
                // it first, the writer constructor throws and the exception is rethrown to the
                // caller.
                StreamWriter oSW = new StreamWriter(FilePath, true);
                oSW.WriteLine(Text1 + " " + Text2);

                // Clearing the parameters only affects the local copies and has no effect on the
                // caller.
                Text1 = null;
                Text2 = null;

                oSW.Close();
                oSW = null;
            }
            catch (Exception exDebug)
            {
                throw exDebug;
            }
        }
    }
}
