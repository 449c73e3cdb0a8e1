// Stand-in for the vendor's real exe (Menzei.real.exe), another program that the launcher falls back to.
// It logs the arguments it was started with and exits.
using System.IO;

internal static class Program
{
    private static void Main(string[] args)
    {
        File.AppendAllText("Menzei.real.log", "started [" + string.Join("] [", args) + "]\n");
    }
}
