using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Every Form1 binds UDP port 1512, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FENLEVIO.Tests
{
    public class Form1Tests
    {
        // Shows a new Form1, which runs Form1_Load, and closes it whatever the test does.
        static void Shown(Action<Form1> test)
        {
            Form1 form = new Form1();
            try
            {
                form.Show();
                test(form);
            }
            finally
            {
                form.Close();
            }
        }

        // Row i of the shown form: its name, first value and second value labels.
        static Label[] Row(Form1 form, int i)
        {
            return form.Controls.OfType<Label>().Skip(i * 3).Take(3).ToArray();
        }

        static void AssertRow(Form1 form, int i, Color color, params string[] texts)
        {
            Assert.Equal(texts, Row(form, i).Select(label => label.Text));
            Assert.All(Row(form, i), label => Assert.Equal(color, label.ForeColor));
        }

        // Whether a socket of this machine is still bound to UDP port 1512 (05E8 in hex).
        static bool PortBound()
        {
            return File.ReadLines("/proc/net/udp").Any(line => line.Contains(":05E8 "));
        }

        // Puts name and values in slot i of a calibrator frame, at the offsets recv reads.
        static void Fill(byte[] frame, int i, string name, float first, float second)
        {
            Encoding.ASCII.GetBytes(name).CopyTo(frame, i * 12);
            BitConverter.GetBytes(first).CopyTo(frame, 1200 + i * 4);
            BitConverter.GetBytes(second).CopyTo(frame, 1600 + i * 4);
        }

        // Sends the datagram and pumps the form's messages until recv, on the form's thread, has
        // given the second value of row last, the last label that the frame changes, the colour
        // that the frame gives it.
        static void Send(byte[] datagram, Form1 form, int last, Color color)
        {
            using (UdpClient sender = new UdpClient())
            {
                sender.Send(datagram, datagram.Length, "127.0.0.1", 1512);
            }
            for (int wait = 0; wait < 250 && Row(form, last)[2].ForeColor != color; wait++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.Equal(color, Row(form, last)[2].ForeColor);
        }

        [Fact]
        public void StartShowsHundredRowsInTwoColumns()
        {
            Shown(form =>
            {
                Assert.Equal(300, form.Controls.OfType<Label>().Count());
                for (int i = 0; i < 100; i++)
                {
                    AssertRow(form, i, i % 2 == 0 ? Color.Black : Color.Blue, "SIGNAL" + i, "0", "0");
                }
                Assert.Equal(new Point(300, Row(form, 0)[0].Top), Row(form, 50)[0].Location);
            });
        }

        [Fact]
        public void SalirAndCloseBoxQuitAndFreeThePort()
        {
            Shown(form =>
            {
                form.Controls.OfType<Button>().Single(button => button.Text == "SALIR").PerformClick();
                Assert.True(form.IsDisposed);
                Assert.False(PortBound());
            });
            // The close box closes the form the same way Close does.
            Shown(form => { });
            Assert.False(PortBound());
        }

        [Fact]
        public void FrameShowsNamesAndValuesInBothHalves()
        {
            Shown(form =>
            {
                byte[] frame = new byte[2000];
                Fill(frame, 0, "TEMP", 12.5f, 0);
                Fill(frame, 1, "FLOW", 0, 0);
                Fill(frame, 2, "PRESSURE", 0, 3.25f);
                Fill(frame, 50, "LEVEL", 0, 0);
                Fill(frame, 51, "VALVE", 1.5f, 20);
                // The labels change on the form's own thread, not on the receive's pool thread.
                int changedOn = 0;
                Row(form, 0)[0].TextChanged += (sender, e) => changedOn = Thread.CurrentThread.ManagedThreadId;
                Send(frame, form, 51, Color.Red);
                Assert.Equal(Thread.CurrentThread.ManagedThreadId, changedOn);
                AssertRow(form, 0, Color.Red, "TEMP", "12.50", "00.00");
                AssertRow(form, 1, Color.Blue, "FLOW", "00.00", "00.00");
                AssertRow(form, 2, Color.Red, "PRESSURE", "00.00", "03.25");
                AssertRow(form, 50, Color.Black, "LEVEL", "00.00", "00.00");
                AssertRow(form, 51, Color.Red, "VALVE", "01.50", "20.00");
            });
        }

        [Fact]
        public void FrameRulesCapNamesEmptySlotsColoursAndShortDatagrams()
        {
            Shown(form =>
            {
                // Above 99 and below zero both show as 99.99; a 12-character name needs no end.
                byte[] first = new byte[2000];
                Fill(first, 0, "HIGH", 150, -2);
                Fill(first, 1, "ABCDEFGHIJKL", -2, 150);
                Fill(first, 2, "KEEP", 5, 5);
                Fill(first, 50, "HIGH", 150, -2);
                Fill(first, 51, "LOW", -2, 150);
                Send(first, form, 51, Color.Red);
                AssertRow(form, 0, Color.Red, "HIGH", "99.99", "99.99");
                AssertRow(form, 1, Color.Red, "ABCDEFGHIJKL", "99.99", "99.99");
                AssertRow(form, 50, Color.Red, "HIGH", "99.99", "99.99");
                AssertRow(form, 51, Color.Red, "LOW", "99.99", "99.99");

                // Zero values turn a red row back to its colour; the first empty name ends its
                // half, so row 2 keeps the last frame's row and row 52 its start.
                byte[] second = new byte[2000];
                Fill(second, 0, "HIGH", 0, 0);
                Fill(second, 2, "GONE", 0, 0);
                Fill(second, 50, "HIGH", 0, 0);
                Fill(second, 52, "GONE", 0, 0);
                Send(second, form, 50, Color.Black);
                AssertRow(form, 0, Color.Black, "HIGH", "00.00", "00.00");
                AssertRow(form, 2, Color.Red, "KEEP", "05.00", "05.00");
                AssertRow(form, 52, Color.Black, "SIGNAL52", "0", "0");

                // A datagram that ends after the first value of slot 0 reads the rest as zero.
                byte[] shortDatagram = new byte[1204];
                Encoding.ASCII.GetBytes("SHORT").CopyTo(shortDatagram, 0);
                BitConverter.GetBytes(7f).CopyTo(shortDatagram, 1200);
                Send(shortDatagram, form, 0, Color.Red);
                AssertRow(form, 0, Color.Red, "SHORT", "07.00", "00.00");
            });
        }
    }
}
