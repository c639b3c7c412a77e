/*
 * Drives a serial customer display as two rows of 20 characters, using 8N1 with no handshake and
 * ASCII encoding. Open opens the port and sends reset and clear. ShowLines resends reset and
 * clear, writes the first padded row, moves to the second row with LF and CR, then writes the
 * second row. ShowLines does nothing while the port is closed, so Open must run first. Open,
 * Close, ShowLines, IsOpen and Dispose all catch every exception, so an absent or offline display
 * never stops the caller.
 */
using System;
using System.IO.Ports;
using System.Text;

namespace DraveLio
{
    public sealed class CustomerDisplay_CD5220 : IDisposable
    {
        private readonly SerialPort _port;

        public CustomerDisplay_CD5220(string portName, int baudRate = 9600)
        {
            // The 500 ms timeouts limit how long a write can block; a timeout exception is caught
            // in the public methods.
            _port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                Encoding = Encoding.ASCII,
                ReadTimeout = 500,
                WriteTimeout = 500
            };
        }

        public void Open()
        {
            try
            {
                if (!_port.IsOpen) _port.Open();
                // Runs even when the port was already open, so calling Open again also resets and
                // clears the display.
                InitDisplay();
            }
            catch { }
        }

        public void Close()
        {
            try
            {
                if (_port.IsOpen) _port.Close();
            }
            catch { }
        }

        public bool IsOpen
        {
            get
            {
                try { return _port != null && _port.IsOpen; }
                catch { return false; }
            }
        }

        private void InitDisplay()
        {
            // Initialize display (ESC @)
            SendRaw(new byte[] { 0x1B, 0x40 });

            // Clear screen (0CH)
            SendRaw(new byte[] { 0x0C });
        }

        /// <summary>
        /// Show two lines on display.
        /// Line1 -> Row0, Line2 -> Row1.
        /// </summary>
        public void ShowLines(string line1, string line2)
        {
            try
            {
                // A closed port returns quietly instead of throwing from Write.
                if (!_port.IsOpen) return;

                // Both rows are fixed at 20 characters, so each write fully overwrites its row.
                string l1 = Normalize(line1);
                string l2 = Normalize(line2);

                // Initialize (ESC @) + Clear (0CH) + CR home (0DH)
                SendRaw(new byte[] { 0x1B, 0x40 });
                SendRaw(new byte[] { 0x0C });
                SendRaw(new byte[] { 0x0D });

                // LINE 1 (ROW 0)
                SendRaw(Encoding.ASCII.GetBytes(l1));

                // LF + CR -> move to start of second row
                SendRaw(new byte[] { 0x0A, 0x0D });

                // LINE 2 (ROW 1)
                SendRaw(Encoding.ASCII.GetBytes(l2));
                // The trailing CR puts the cursor back at the start of the second row.
                SendRaw(new byte[] { 0x0D });
            }
            catch
            {
                // Display offline -> silently ignore
            }
        }

        public void ShowWelcome(string text = "WELCOME")
        {
            ShowLines(text, "");
        }

        // Pad/truncate to 20 columns and remove CR/LF.
        private static string Normalize(string s)
        {
            if (s == null) s = "";
            // CR and LF would move the cursor and break the two-row layout, so they are removed
            // before measuring length.
            s = s.Replace("\r", "").Replace("\n", "");

            // "TOTAL 12.50" (11 chars) gets 9 trailing spaces; a 25-char string keeps only its
            // first 20 chars.
            if (s.Length > 20)
                s = s.Substring(0, 20);
            else if (s.Length < 20)
                s = s.PadRight(20, ' ');

            return s;
        }

        private void SendRaw(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return;
            // Has no catch of its own; write failures propagate to the caller's catch.
            _port.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            try
            {
                if (_port != null)
                {
                    if (_port.IsOpen) _port.Close();
                    // The port is closed before Dispose, and all of this is guarded by a catch so
                    // Dispose never throws.
                    _port.Dispose();
                }
            }
            catch { }
        }
    }
}
