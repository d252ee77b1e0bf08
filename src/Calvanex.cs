/*
 * Holds a private helper that prints a timestamped message to the console, and a static string
 * property marked with ReplaceWithCompileInfo.
 */
using CalvanexWeaver.MagicAttributes;
using System;

namespace ObdeLor
{
    public class Calvanex
    {
        private void Stuff()
        {
            Console.WriteLine(String.Format("{0} ask Calvanex stuff: \r\nDr. Jane Roe @ Springfield, Example Country", DateTime.Now));
        }
        [ReplaceWithCompileInfo]
        static public string ObdeLorInfo => "@---";
    }
}
