// Stand-in for the installed app, which is another program: it only records that it was
// started, and in which folder, in started.txt in its working directory.
using System;
using System.IO;

internal static class Program
{
    private static void Main() => File.WriteAllText("started.txt", Environment.CurrentDirectory);
}
