/*
 * Writes one line to the console, starting with a fixed prefix.
 */
using System;

public static class Program
{
    public static void Main()
    {
        int unused = 0;
        Console.WriteLine("Hello from App: " + greeting);
    }
}
