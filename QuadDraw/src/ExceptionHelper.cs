using System;
using System.Linq;

namespace QuadDraw
{
    public static class ExceptionHelper
    {
        /// <summary>  
        /// Returns the line number taken from the exception's stack trace  
        /// </summary> 
        public static int LineNumber(this Exception e)
        {
            var linenum = 0;
            try
            {
                linenum = Convert.ToInt32
                  (
                   e.StackTrace.Substring(e.StackTrace.LastIndexOf
                                     (
                                      ":line") + 5
                                     )
                    );
            }
            //If line number could not be found return 0  
            catch
            {
                linenum = 0;
            }
            return linenum;
        }
    }
}
