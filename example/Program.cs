/*
 * Prints the status that AddSingleNotify returns for a receiver ID, title and body given as
 * arguments.
 */
using System;
using AutoUpdater;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine(new myPublicClass().AddSingleNotify(int.Parse(args[0]), args[1], args[2]));
        }
    }
}
