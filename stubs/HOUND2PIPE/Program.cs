// Device stand-in: plays both HOUND2PIPE.exe, the helper that bridges the named pipe to the USB
// instrument, and the instrument itself, which cannot be had here. It serves the pipe
// USBSADATA + its argument and simulates the PLL, band, attenuation, sensitivity, decimation, IF,
// ADC clock, preamp, calibration flash, temperature sensor, external reference detect, IQ captures
// and fast sweep blocks. Settings: HOUND2PIPE_SIGNAL (carriers "FREQ LEVEL [FMRATE FMDEV [AMRATE
// AMDEPTH]]" separated by ';'), HOUND2PIPE_TEMPERATURE (degrees C, default 25), HOUND2PIPE_EXTREF
// (1 when an external 10 MHz reference is present).
using System;
using System.Globalization;
using System.IO.Pipes;

namespace HOUND2PIPE
{
    public class Program
    {
        //================================================ Instrument state
        private static int pllInt;
        private static int pllFrac;
        private static int pllMod = 100;
        private static int pllDiv;
        private static int bandD = 4;
        private static int reg6;
        private static int reg12;
        private static int decimation = 1;
        private static int atten;
        private static int ifSelected;
        private static int clock;
        private static int preamp;
        private static byte[] flash = new byte[4096];
        private static double[][] carriers;
        private static Random noise = new Random(1);
        private static NamedPipeServerStream pipe;

        public static void Main(string[] args)
        {
            BuildFlash();
            carriers = ParseSignal(Environment.GetEnvironmentVariable("HOUND2PIPE_SIGNAL") ?? "");
            pipe = new NamedPipeServerStream("USBSADATA" + args[0], PipeDirection.InOut);
            pipe.WaitForConnection();
            byte[] packet = new byte[16];
            // Frames by the first byte: 0xF0 and up starts a 16 byte packet, anything else a
            // 4 byte text command. Serves until the client closes the pipe or sends XIT.
            while (ReadFull(packet, 0, 1))
            {
                if (packet[0] >= 0xF0)
                {
                    if (!ReadFull(packet, 1, 15))
                        break;
                    HandlePacket(packet);
                    continue;
                }
                if (!ReadFull(packet, 1, 3))
                    break;
                if (packet[0] == 'X' && packet[1] == 'I' && packet[2] == 'T')
                    break;
                // TG? is answered 'N': no tracking generator. PRE gets no reply.
                if (packet[0] == 'T' && packet[1] == 'G' && packet[2] == '?')
                    Write(new byte[] { 78, 0, 0, 0, 0, 0, 0, 0 });
            }
            pipe.Dispose();
        }

        private static bool ReadFull(byte[] buf, int offset, int count)
        {
            while (count > 0)
            {
                int n = pipe.Read(buf, offset, count);
                if (n == 0)
                    return false;
                offset += n;
                count -= n;
            }
            return true;
        }

        private static void Write(byte[] buf)
        {
            pipe.Write(buf, 0, buf.Length);
            pipe.Flush();
        }

        private static void HandlePacket(byte[] packet)
        {
            // Byte 1 counts the escaped payload plus its closing SLIP_END; 0xDB 0xDC is 0xC0 and
            // 0xDB 0xDD is 0xDB.
            byte[] d = new byte[16];
            int count = 0;
            for (int i = 2; i <= packet[1] && i < 16; i++)
            {
                if (packet[i] == 0xDB && i < packet[1])
                    d[count++] = (packet[++i] == 0xDC) ? (byte)0xC0 : (byte)0xDB;
                else
                    d[count++] = packet[i];
            }
            int size = packet[12] + (packet[13] << 8) + (packet[14] << 16) + (packet[15] << 24);
            byte[] reply = new byte[size];
            // Tracking generator packets (0xFB) have no generator to go to.
            if (packet[0] != 0xFB)
                Execute(d, reply);
            if (size > 0)
                Write(reply);
        }

        private static void Execute(byte[] d, byte[] reply)
        {
            switch (d[0])
            {
                case 76: // 'L' PLL register, a big endian word whose bits 2:0 are its address
                    uint word = ((uint)d[1] << 24) + ((uint)d[2] << 16) + ((uint)d[3] << 8) + d[4];
                    if ((word & 7) == 0)
                    {
                        pllInt = (int)((word >> 15) & 0xFFFF);
                        pllFrac = (int)((word >> 3) & 0xFFF);
                    }
                    else if ((word & 7) == 1)
                        pllMod = (int)((word >> 3) & 0xFFF);
                    else if ((word & 7) == 4)
                        pllDiv = (int)((word >> 20) & 7);
                    break;
                case 68: // 'D' 4 is the high band, 0 to 3 the low band's bottom divider
                    bandD = d[1];
                    break;
                case 73: // 'I' register, value
                    if (d[1] == 14)
                        decimation = (d[2] & 15) + 1;
                    else if (d[1] == 6)
                        reg6 = d[2];
                    else if (d[1] == 12)
                        reg12 = d[2];
                    break;
                case 65: // 'A' attenuation in 5 dB steps
                    atten = 5 * d[1];
                    break;
                case 70: // 'F' 0 is IF 10.7 MHz, 1 is IF 2.9 MHz
                    ifSelected = d[1];
                    break;
                case 67: // 'C' 2 detects the external reference, 8 or 9 picks a clock, 1 uses the reference
                    if (d[1] == 2 && reply.Length > 0)
                        reply[0] = (byte)(Environment.GetEnvironmentVariable("HOUND2PIPE_EXTREF") == "1" ? 1 : 0);
                    else if (d[1] == 8 || d[1] == 9)
                        clock = d[1] - 8;
                    else if (d[1] == 1)
                        clock = 1;
                    break;
                case 77: // 'M' preamp
                    preamp = d[1];
                    break;
                case 69: // 'E' flash read at byte 3 + 256 x byte 4
                    Array.Copy(flash, (d[3] + 256 * d[4]) % 4096, reply, 0, Math.Min(4, reply.Length));
                    break;
                case 75: // 'K' 13 bit two's complement of 16 x T, high byte first
                    string t = Environment.GetEnvironmentVariable("HOUND2PIPE_TEMPERATURE") ?? "25";
                    int v = (int)Math.Round(16 * double.Parse(t, CultureInfo.InvariantCulture)) & 0x1FFF;
                    if (reply.Length >= 2)
                    {
                        reply[0] = (byte)(v >> 8);
                        reply[1] = (byte)v;
                    }
                    break;
                case 83: // 'S' IQ capture at the current LO behind a 4 byte header
                    if (reply.Length < 4)
                        break;
                    reply[0] = 0xA5; reply[1] = 0x5A; reply[2] = 0xF0; reply[3] = 0x0F;
                    double vco = 10000000.0 * (pllInt + (double)pllFrac / pllMod);
                    double lo = (bandD == 4) ? vco / (1 << pllDiv) : vco / (1 << (pllDiv + bandD + 3));
                    Samples(reply, 4, (reply.Length - 4) / 4, lo);
                    break;
                case 78: // 'N' fast sweep: one 512 sample block per 200 kHz step from the lower step,
                    // with the LO half a step higher when the high step comes first
                    int a = d[1] + 256 * d[2];
                    int b = d[3] + 256 * d[4];
                    for (int k = 0; k < reply.Length / 2048; k++)
                        Samples(reply, k * 2048, 512, (Math.Min(a, b) + k) * 200000.0 + (a > b ? 100000.0 : 0));
                    break;
            }
        }

        /// <summary>
        /// Writes count IQ samples, I then Q, 16 bit little endian, of the carriers seen through an
        /// LO at lo, plus about one count rms of noise.
        /// </summary>
        private static void Samples(byte[] reply, int offset, int count, double lo)
        {
            double adc = (clock == 0) ? 486111.111 : 468750.0;
            double fs = adc / decimation;
            double ifFreq = (ifSelected != 0) ? 6 * adc : ((clock == 0) ? 10694444.444 : 10687500.0);
            double sensitivity = (reg6 == 0x80) ? -16.0 : ((reg12 == 0x80) ? 12.0 : 0.0);
            double[] fb = new double[carriers.Length];
            double[] amp = new double[carriers.Length];
            for (int c = 0; c < carriers.Length; c++)
            {
                double f = carriers[c][0];
                fb[c] = ifFreq - Math.Abs(lo - f);
                if (clock == 1)
                    fb[c] = -fb[c];
                double gain = sensitivity;
                if (preamp != 0)
                    gain += (f < 1000000.0) ? 8.0 : 10.0;
                if (f >= 150000000.0)
                    gain -= f * 4e-9;
                // Only carriers inside the sampled band are present.
                if (Math.Abs(fb[c]) < fs / 2)
                    amp[c] = 32768.0 * Math.Pow(10, (carriers[c][1] + 10.5 - atten + gain) / 20);
            }
            for (int n = 0; n < count; n++)
            {
                double t = n / fs;
                double i = (noise.NextDouble() - 0.5) * 3.46;
                double q = (noise.NextDouble() - 0.5) * 3.46;
                for (int c = 0; c < carriers.Length; c++)
                {
                    double[] s = carriers[c];
                    if (amp[c] == 0)
                        continue;
                    double env = amp[c] * (1 + s[5] * Math.Sin(2 * Math.PI * s[4] * t));
                    double phase = 2 * Math.PI * fb[c] * t;
                    if (s[2] > 0)
                        phase += s[3] / s[2] * Math.Sin(2 * Math.PI * s[2] * t);
                    i += env * Math.Cos(phase);
                    q += env * Math.Sin(phase);
                }
                Put(reply, offset + 4 * n, i);
                Put(reply, offset + 4 * n + 2, q);
            }
        }

        private static void Put(byte[] reply, int offset, double value)
        {
            int v = (int)Math.Round(Math.Max(-32767, Math.Min(32767, value)));
            reply[offset] = (byte)v;
            reply[offset + 1] = (byte)(v >> 8);
        }

        /// <summary>
        /// Parses "FREQ LEVEL [FMRATE FMDEV [AMRATE AMDEPTH]]; ..." into rows of six numbers.
        /// </summary>
        private static double[][] ParseSignal(string text)
        {
            string[] parts = text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            double[][] result = new double[parts.Length][];
            for (int c = 0; c < parts.Length; c++)
            {
                string[] fields = parts[c].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                result[c] = new double[6];
                for (int k = 0; k < fields.Length && k < 6; k++)
                    result[c][k] = double.Parse(fields[k], CultureInfo.InvariantCulture);
            }
            return result;
        }

        /// <summary>
        /// The calibration flash, in the order the library's ReadCalTable reads it from 0x70:
        /// nominal values that make every correction come out flat.
        /// </summary>
        private static void BuildFlash()
        {
            int p = 0x70;
            p = Fill(p, 16, 64);               // LFPreampRolloff, 2 dB
            p = Fill(p, 4, 0);                 // version, IF losses, BBGAIN
            p = Fill(p, 600 + 1704, 128);      // low and high band flatness
            p = Fill(p, 52 + 52, 100);         // IF corrections
            foreach (int w in new[] { 128, 128, 32768, 32768, 32768, 0 })
            {
                // GainLow2Mid, GainMid2High, IFClipHB150, IFClipLB150, TCXO_Ofs, CalLevel
                flash[p++] = (byte)w;
                flash[p++] = (byte)(w >> 8);
            }
            Fill(p, 150 + 426, 100);           // low and high band preamp
        }

        private static int Fill(int p, int count, byte value)
        {
            for (int k = 0; k < count; k++)
                flash[p++] = value;
            return p;
        }
    }
}
