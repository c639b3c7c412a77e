/*
 * Polls a serial scale for its weight: it sends ENQ, reads one reply byte, sends a weight request,
 * then reads a frame ending in EOT. ReadWeightKg opens the port if needed and clears stale input.
 * It checks for SOH STX and two status bytes, splits the number from the trailing letter unit
 * before ETX, and converts to kilograms. ReadStableWeightKg drops readings not flagged stable.
 * After Dispose the port is null: reads return null and Open throws ObjectDisposedException.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;

namespace DraveLio
{
    public sealed class Scale_ZFOC_RS : IDisposable
    {
        private SerialPort _sp;

        public string PortName => _sp?.PortName;
        public int BaudRate => _sp?.BaudRate ?? 0;
        public bool IsOpen => _sp != null && _sp.IsOpen;

        /// <param name="portName">串口名</param>
        public Scale_ZFOC_RS(string portName, int baudRate = 9600)
        {
            if (string.IsNullOrWhiteSpace(portName)) throw new ArgumentException(Lang.TMulti("scale.port_empty", "串口不能为空"), "portName");

            // The port uses 8N1 with no handshake and DTR/RTS asserted; ReadTimeout bounds each
            // single-byte read at 1200 ms.
            _sp = new SerialPort(portName.Trim(), baudRate, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 1200,
                WriteTimeout = 800,
                Encoding = Encoding.ASCII,
                Handshake = Handshake.None,
                DtrEnable = true,
                RtsEnable = true
            };
        }

        public void Open()
        {
            if (_sp == null) throw new ObjectDisposedException("Scale_ZFOC_RS");
            if (!_sp.IsOpen) _sp.Open();
        }

        public void Close()
        {
            if (_sp == null) return;
            if (_sp.IsOpen) _sp.Close();
        }

        public void Dispose()
        {
            try { Close(); } catch { }
            try { _sp?.Dispose(); } catch { }
            _sp = null;
        }

        /// <summary>
        /// Returns null for a malformed frame, fault status or unparsable number, and stable may
        /// already be set when null comes back. A TimeoutException from reading the frame or a
        /// write error propagates to the caller.
        /// </summary>
        public decimal? ReadWeightKg(out bool stable, out string unit, out string rawText)
        {
            stable = false;
            unit = "";
            rawText = "";

            if (_sp == null) return null;          // 资源已释放
            // The port is opened here if needed, so callers need not call Open first.
            if (!_sp.IsOpen) _sp.Open();

            // 清旧数据
            try
            {
                _sp.DiscardInBuffer();
            }
            catch
            {
                // 忽略
            }

            // 发送 [ENQ]
            var enq = new byte[] { 0x05 };
            _sp.Write(enq, 0, 1);

            // 读掉返回的 EOT（不影响读帧）
            try { _sp.ReadByte(); } catch { }

            // 请求重量
            _sp.Write(new byte[] { 0x11 }, 0, 1);

            // 读到 EOT 结束的帧
            var frame = ReadUntilEOT(maxLen: 80);
            // Nine bytes is the minimum length this parser accepts before looking at the header
            // and status.
            if (frame == null || frame.Length < 9) return null;

            // SOH STX
            if (frame[0] != 0x01 || frame[1] != 0x02) return null;

            // Data status (2 bytes)
            byte ds0 = frame[2];
            byte ds1 = frame[3];

            // The first status byte is 'S' for stable and 'F' for fault; the second is '-' for a
            // negative weight.
            stable = (ds0 == (byte)'S');
            if (ds0 == (byte)'F') return null; // Fault

            bool isNegative = (ds1 == (byte)'-');

            // ETX 位置
            int etxIdx = Array.LastIndexOf(frame, (byte)0x03);
            // LastIndexOf finds the ETX nearest the end, just before EOT.
            if (etxIdx < 0) return null;

            // 数据段：状态字节之后 -> 到 ETX 前1字节
            int dataStart = 4;
            // The byte directly before ETX is excluded from the data field; if nothing is left
            // after the status bytes, the frame is rejected.
            int dataEndExclusive = etxIdx - 1;
            if (dataEndExclusive <= dataStart) return null;

            // 单位：尽量提取尾部字母段
            int last = dataEndExclusive - 1;

            // 找单位起点：从末尾向前扫描连续字母
            int unitEnd = last;
            // Scanning backwards over letters: a data field " 1.250kg" gives unit "kg" and numPart
            // "1.250". With no trailing letters the unit stays "" and the whole field is the
            // number.
            int unitStart = unitEnd;
            while (unitStart >= dataStart && IsAsciiLetter(frame[unitStart])) unitStart--;
            unitStart++;

            if (unitStart <= unitEnd)
                unit = Encoding.ASCII.GetString(frame, unitStart, unitEnd - unitStart + 1).Trim(); // " kg"

            // 数值区：数据段的第一段（从 dataStart 到 unitStart）
            string numPart = Encoding.ASCII.GetString(frame, dataStart, unitStart - dataStart).Trim();

            rawText = numPart + (string.IsNullOrEmpty(unit) ? "" : " " + unit);

            // 解析数值
            decimal val;
            // NumberStyles.Number with the invariant culture accepts a dot decimal, comma group
            // separators and a sign, e.g. "1,250.5".
            if (!decimal.TryParse(numPart, NumberStyles.Number, CultureInfo.InvariantCulture, out val))
                return null;

            if (isNegative) val = -val;

            decimal kg = ConvertToKg(val, unit);
            return kg;
        }
        /// <summary>
        /// 读取稳定重量（kg）。不稳定/失败返回 null。
        /// </summary>
        public decimal? ReadStableWeightKg()
        {
            bool stable;
            string unit, raw;

            var w = ReadWeightKg(out stable, out unit, out raw);
            if (!w.HasValue || !stable) return null;

            return w.Value;
        }

        // ---------------- 私有函数 ----------------

        private static bool IsAsciiLetter(byte b)
        {
            return (b >= 0x41 && b <= 0x5A) || (b >= 0x61 && b <= 0x7A);
        }

        /// <summary>
        /// For example, 500 with unit "g" gives 0.5, and 2 "lb" gives 0.90718474. An empty or
        /// unknown unit returns the value unchanged, i.e. it is taken as kilograms.
        /// </summary>
        private static decimal ConvertToKg(decimal value, string unit)
        {
            if (string.IsNullOrEmpty(unit)) return value; // 无单位：按 kg 返回
            unit = unit.ToUpperInvariant();

            if (unit == "KG") return value;
            if (unit == "G") return value / 1000m;
            if (unit == "LB") return value * 0.45359237m;

            // 未知单位：按 kg
            return value;
        }

        /// <summary>
        /// Returns the bytes read including the EOT, or null if maxLen bytes arrive with no EOT.
        /// </summary>
        private byte[] ReadUntilEOT(int maxLen)
        {
            var buf = new byte[maxLen];
            int i = 0;

            while (i < maxLen)
            {
                int b = _sp.ReadByte(); // 内部可能 TimeoutException
                if (b < 0) break;
                buf[i++] = (byte)b;

                if (b == 0x04) // EOT
                {
                    var outBuf = new byte[i];
                    Buffer.BlockCopy(buf, 0, outBuf, 0, i);
                    return outBuf;
                }
            }
            return null;
        }
    }
}
