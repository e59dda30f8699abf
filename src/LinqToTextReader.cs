/*
 * Exposes a TextReader as a lazy sequence of lines, reading one per step and stopping when
 * ReadLine returns null.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace MisaRel
{
    public static class LinqToTextReader
    {
        public static IEnumerable<string> AsEnumerable( this TextReader reader)
        {
            var line=reader.ReadLine();
            while(line!=null)
            {
                yield return line;
                line=reader.ReadLine();
            }
        }
    }
}
