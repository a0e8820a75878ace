// Stand-in for the calibrator that sends FENLEVIO its frames. It builds one 2000-byte frame
// from its arguments and sends it to 127.0.0.1 port 1512. Argument i fills signal i:
// "NAME=first,second" puts NAME in the 12-byte name slot at i*12 and the two values as 4-byte
// floats at 1200 + i*4 and 1600 + i*4. An empty argument leaves slot i empty.
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace Calibrator
{
    static class Program
    {
        static void Main(string[] args)
        {
            Byte[] frame = new Byte[2000];
            for (int i = 0; i < args.Length && i < 100; i++)
            {
                if (args[i] == "") continue;
                string[] nameValues = args[i].Split('=');
                string[] values = nameValues[1].Split(',');
                Byte[] name = Encoding.ASCII.GetBytes(nameValues[0]);
                Buffer.BlockCopy(name, 0, frame, i * 12, Math.Min(name.Length, 12));
                BitConverter.GetBytes(float.Parse(values[0], CultureInfo.InvariantCulture)).CopyTo(frame, 1200 + i * 4);
                BitConverter.GetBytes(float.Parse(values[1], CultureInfo.InvariantCulture)).CopyTo(frame, 1600 + i * 4);
            }
            using (UdpClient sender = new UdpClient())
            {
                sender.Send(frame, frame.Length, "127.0.0.1", 1512);
            }
        }
    }
}
