// Stand-in for windowsPOS, another program that the launcher starts or hands barcodes to.
// It logs the arguments it was started with, then takes barcodes on loopback port 50327 until stopped.
using System.IO;
using System.Net;
using System.Net.Sockets;

internal static class Program
{
    private static void Main(string[] args)
    {
        File.AppendAllText("WindowsPos.log", "started [" + string.Join("] [", args) + "]\n");
        var listener = new TcpListener(IPAddress.Loopback, 50327);
        listener.Start();
        while (true)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                NetworkStream stream = client.GetStream();
                var writer = new StreamWriter(stream);
                writer.Write("TAXREFUNDPOS/1\n");
                writer.Flush();
                File.AppendAllText("WindowsPos.log", "barcode " + new StreamReader(stream).ReadLine() + "\n");
            }
        }
    }
}
