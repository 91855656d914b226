/*
 * Subclasses log4net's rolling file appender so callers can trigger its size-based roll and its
 * rename-based roll directly.
 */
using System;
using log4net.Appender;
using log4net.Core;

namespace Core
{
    public class Appender : RollingFileAppender
    {
        public void ForceRollFile()
        {
            // Any exception thrown by the roll is swallowed, so a failed roll never reaches the
            // caller.
            try
            {
                base.RollOverSize();
            }
            catch (Exception)
            {
            }
        }

        public void myRollOver(string filename)
        {
            base.RollOverRenameFiles(filename);
        }
    }
}
