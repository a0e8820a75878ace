/*
 * Shows a live table of 100 named signals, each with two values, fed by UDP datagrams on port
 * 1512. Form1_Load builds three parallel label arrays laid out in two columns of 50 rows, then
 * calls createUDPServer, which binds the socket and starts the first asynchronous receive. Each
 * completed receive is moved onto the form's thread in recv. There the datagram is copied into a
 * fixed 2000-byte frame, names and values are decoded into the labels, and the next receive is
 * started. Closing the form or pressing the button closes the socket, which stops that loop.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace FENLEVIO
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Index i of labels, labels2 and labels3 is one row: the signal name, its first value and
        /// its second value. Each array holds 100 entries, matching the 100 name and value slots
        /// that recv decodes.
        /// </summary>
        Label[] labels = new Label[100];
        Label[] labels2 = new Label[100];
        Label[] labels3 = new Label[100];
        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rows 0–49 go in the left column and rows 50–99 in the right, each row 12 pixels below
        /// the last, so row 49 sits at y = 10 + 49*12 = 598. Labels start with a placeholder name
        /// and "0" values; even rows are black and odd rows blue, the same colouring recv restores
        /// for idle signals.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            for (int i = 0; i < 50; i++)
            {
                labels[i] = new Label();
                labels[i].Text = "SIGNAL" + i;
                labels2[i] = new Label();
                labels2[i].Text = "0";
                labels3[i] = new Label();
                labels3[i].Text = "0";

                if (i % 2 == 0)
                {
                    labels[i].ForeColor = Color.Black;
                    labels2[i].ForeColor = Color.Black;
                    labels3[i].ForeColor = Color.Black;
                }
                else
                {
                    labels[i].ForeColor = Color.Blue;
                    labels2[i].ForeColor = Color.Blue;
                    labels3[i].ForeColor = Color.Blue;
                }

                labels[i].Location = new Point(10, 10+i*12);
                labels[i].Size = new Size(120, 14);

                labels2[i].Location = new Point(130, 10 + i * 12);
                labels2[i].Size = new Size(80, 14);

                labels3[i].Location = new Point(210, 10 + i * 12);
                labels3[i].Size = new Size(80, 14);
               
                this.Controls.Add(labels[i]);
                this.Controls.Add(labels2[i]);
                this.Controls.Add(labels3[i]);
            }
            // Same as the first loop but shifted right by 290 pixels, with rows counted from i-50
            // so that row 50 lines up with row 0.
            for (int i = 50;i<100; i++)
            {
                labels[i] = new Label();
                labels[i].Text = "SIGNAL" + i;
                labels2[i] = new Label();
                labels2[i].Text = "0";
                labels3[i] = new Label();
                labels3[i].Text = "0";

                if (i % 2 == 0)
                {
                    labels[i].ForeColor = Color.Black;
                    labels2[i].ForeColor = Color.Black;
                    labels3[i].ForeColor = Color.Black;
                }
                else
                {
                    labels[i].ForeColor = Color.Blue;
                    labels2[i].ForeColor = Color.Blue;
                    labels3[i].ForeColor = Color.Blue;
                }

                labels[i].Location = new Point(300, 10 + (i-50) * 12);
                labels[i].Size = new Size(120, 14);

                labels2[i].Location = new Point(420, 10 + (i-50) * 12);
                labels2[i].Size = new Size(80, 14);

                labels3[i].Location = new Point(500, 10 + (i-50) * 12);
                labels3[i].Size = new Size(80, 14);

                this.Controls.Add(labels[i]);
                this.Controls.Add(labels2[i]);
                this.Controls.Add(labels3[i]);
            }
            // The socket is opened only after every label exists, because recv writes to all of
            // them.
            createUDPServer();
        }
        UdpClient listener;
        IPEndPoint groupEP;
        /// <summary>
        /// Binds to port 1512 on all local addresses and arms the first receive; recv re-arms each
        /// later one. The UdpClient constructor is outside the try, so a port already in use throws
        /// out of Form1_Load instead of being logged.
        /// </summary>
        private void createUDPServer()
        {
            int localPort = 1512;
            listener = new UdpClient(localPort);
            try
            {
                this.listener.BeginReceive(new AsyncCallback(recv), null);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
        /// <summary>
        /// Pins the frame only while recv reads it into tc, and is freed straight after each use.
        /// </summary>
        System.Runtime.InteropServices.GCHandle handle;



        /// <summary>
        /// Maps a frame onto a 2000-byte array. In the layout recv reads, bytes 0–1199 hold 100
        /// names of 12 bytes each, 1200–1599 hold 100 four-byte floats for the first value, and
        /// 1600–1999 another 100 for the second.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Ansi), Serializable]
        public struct tramaCalibrator
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2000, ArraySubType = UnmanagedType.I1)]
            public byte[] bytes;
        }
        Form1.tramaCalibrator tc;
        void recv(IAsyncResult res)
        {
            // The labels belong to the form's thread, so a receive that ends on a pool thread is
            // handed to it. Once the form is closed BeginInvoke throws, and receiving ends there.
            if (this.InvokeRequired)
            {
                try
                {
                    this.BeginInvoke(new AsyncCallback(recv), res);
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }
            Byte[] received = new Byte[2000];
            int i = 0;
            int localPort = 1512;
            // EndReceive writes the sender's address into groupEP; the value set here is only its
            // starting value.
            groupEP = new IPEndPoint(IPAddress.Any, localPort);

            // A closed listener throws ObjectDisposedException here, which ends the receive loop
            // without re-arming it.
            try
            {
                received = listener.EndReceive(res, ref groupEP);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            // Copying into a fresh 2000-byte buffer means a short datagram leaves the tail zeroed,
            // so missing names read as empty and missing values as 0, while a longer one is cut at
            // 2000 bytes. The buffer is pinned so PtrToStructure can read it through an address.
            Byte[] frame = new Byte[2000];
            Buffer.BlockCopy(received, 0, frame, 0, Math.Min(received.Length, frame.Length));
            handle = System.Runtime.InteropServices.GCHandle.Alloc(frame, System.Runtime.InteropServices.GCHandleType.Pinned);
            tc = (Form1.tramaCalibrator)System.Runtime.InteropServices.Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(Form1.tramaCalibrator));
            handle.Free();

            string s = "";
            string s_1 = "";
            int nameLength=0;
            // Name i is at bytes i*12 to i*12+11, read up to the first zero byte or 12 characters.
            // For i = 3 that is bytes 36–47, with values at 1200+3*4 = 1212 and 1600+3*4 = 1612.
            // Each byte becomes one char directly. An empty name ends this loop and leaves the
            // remaining left-column rows as they were; the right column is still scanned.
            for (i = 0; i < 50; i++)
            {
                s_1 = "";
                nameLength = 0;
                for (; nameLength < 12 ; nameLength++)
                {
                    if (tc.bytes[i * 12 + nameLength] == 0) break;
                    s += (char)(tc.bytes[i * 12 + nameLength]);
                    s_1 += (char)(tc.bytes[i * 12 + nameLength]);
                }
                
                if (nameLength == 0) break;
                labels[i].Text = s_1;
                s += "  ";
                if (nameLength <= 4) s += "\t\t\t";
                if (nameLength > 4) s += "\t\t";
                float a1 = BitConverter.ToSingle(tc.bytes, 1200 + i * 4);
                // Values above 99 or below 0 are shown as 99.99, so the "00.00" text stays five
                // characters wide; for example 7.5 shows as "07.50".
                if (a1 > 99 || a1 < 0)
                    a1 = 99.99f;
                labels2[i].Text = a1.ToString("00.00");
                s += a1.ToString("00.00") + "\t\t";
                float a2 = BitConverter.ToSingle(tc.bytes, 1600 + i * 4);
                if (a2 > 99 || a2 < 0)
                    a2 = 99.99f;
                labels3[i].Text = a2.ToString("00.00");
                s += a2.ToString("00.00") + "\n";
                // A row turns red when either value exceeds 0.001. Otherwise it returns to the
                // alternating black and blue from Form1_Load, so colour reflects only the latest
                // frame.
                if (a1 > 0.001 || a2 > 0.001)
                {
                    labels[i].ForeColor = Color.Red;
                    labels2[i].ForeColor = Color.Red;
                    labels3[i].ForeColor = Color.Red;
                }
                else
                {
                    if (i % 2 == 0)
                    {
                        labels[i].ForeColor = Color.Black;
                        labels2[i].ForeColor = Color.Black;
                        labels3[i].ForeColor = Color.Black;
                    }
                    else
                    {
                        labels[i].ForeColor = Color.Blue;
                        labels2[i].ForeColor = Color.Blue;
                        labels3[i].ForeColor = Color.Blue;
                    }
                }
            }
            string s2 = "";
            int nameLength2;
            // Same decoding for rows 50–99, whose names start at byte 600 and values at bytes 1400
            // and 1800. An empty name here stops the scan of the right column.
            for (i = 50; i < 100; i++)
            {
                s_1 = "";
                nameLength2 = 0;
                for (; nameLength2 < 12; nameLength2++)
                {
                    if (tc.bytes[i * 12 + nameLength2] == 0) break;
                    s2 += (char)(tc.bytes[i * 12 + nameLength2]);
                    s_1 += (char)(tc.bytes[i * 12 + nameLength2]);
                }
                if (nameLength2 == 0) break;
                labels[i].Text = s_1;
                s2 += "  ";
                if (nameLength2 <= 4) s2 += "\t\t\t";
                if (nameLength2 > 4) s2 += "\t\t";
                float a1 = BitConverter.ToSingle(tc.bytes, 1200 + i * 4);
                if (a1 > 99 || a1 < 0)
                    a1 = 99.99f;
                s2 += a1.ToString("00.00") + "\t\t";
                labels2[i].Text = a1.ToString("00.00");
                float a2 = BitConverter.ToSingle(tc.bytes, 1600 + i * 4);
                if (a2 > 99 || a2 < 0)
                    a2 = 99.99f;
                s2 += a2.ToString("00.00") + "\n";
                labels3[i].Text = a2.ToString("00.00");
                if (a1 > 0.001 || a2 > 0.001)
                {
                    labels[i].ForeColor = Color.Red;
                    labels2[i].ForeColor = Color.Red;
                    labels3[i].ForeColor = Color.Red;
                }
                else
                {
                    if (i % 2 == 0)
                    {
                        labels[i].ForeColor = Color.Black;
                        labels2[i].ForeColor = Color.Black;
                        labels3[i].ForeColor = Color.Black;
                    }
                    else
                    {
                        labels[i].ForeColor = Color.Blue;
                        labels2[i].ForeColor = Color.Blue;
                        labels3[i].ForeColor = Color.Blue;
                    }
                }
            }
             // The next receive is armed only after the whole frame is processed, so frames are
             // handled one at a time, on the form's thread, where closing can't interrupt them.
             this.listener.BeginReceive(new AsyncCallback(recv), null);
        }
        /// <summary>
        /// Closing the socket stops the receive loop in recv, either at BeginInvoke once the form
        /// is gone or at EndReceive on the disposed listener.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            listener.Close();
        }

        /// <summary>
        /// Closes the socket and then the form; closing the form also runs Form1_FormClosing, which
        /// closes the socket again.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            listener.Close();
            this.Close();
        }
    }
}
