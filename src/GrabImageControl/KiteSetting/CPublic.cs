/*
 * Appends timestamped notes to Note.log in the application's base directory, returning false
 * instead of throwing on any write error.
 */
using System;
using System.IO;

namespace KiteSetting
{
    public class CPublic
    {
        public static string s_NotePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Note.log");

        public static bool InsertNote(string s_Note)
        {
            try
            {
                // File.AppendAllText creates the file if it is absent.
                File.AppendAllText(s_NotePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + s_Note + Environment.NewLine);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
