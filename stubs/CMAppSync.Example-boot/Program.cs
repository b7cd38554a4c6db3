// Stand-in for the boot program that ApplicationSync.RestartApplication starts as EXENAME-boot.exe.
// The real boot program is another program, not part of this library; this one only prints the
// process name it was handed.
using System;

static class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("Boot program stand-in: asked to restart " + String.Join(" ", args));
    }
}
