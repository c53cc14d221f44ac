/*
 * Drives a spectrum measuring device through a named pipe to a helper process. Settings,
 * calibration and tuning results live in static fields, and every command is staged in the shared
 * outbuf while every reply lands in the shared inBuf, so calls must not overlap. SHAPI_Initialize
 * must run first: it starts the helper, opens and recalibrates the device and reads the
 * calibration from flash. Configure calls set the hardware and cache each setting for the later
 * frequency and level arithmetic. Slow sweeps tune a fractional LO per chunk and FFT IQ blocks,
 * fast sweeps map device-stepped 200 kHz bins back to frequencies, levels end in TodBm, and the IQ
 * calls demodulate FM and AM.
 */
using System;
using System.Linq;
using System.Media;
using System.IO.Pipes;
using System.Diagnostics;

namespace HoundSharp
{
    /// <summary>
    /// Every member is static and nothing here creates an instance, so the fields below hold one
    /// device's state for the whole process.
    /// </summary>
    public class SA44B_Device
    {
        //================================================ Variables

        private static byte COMMAND_WITH_DATA = 245; // typically defined as 0xF5
        /// <summary>
        /// 247 marks requests answered by a few bytes read back with GetSerialData: one for the
        /// reference lock, two for the temperature and four per flash read.
        /// </summary>
        private static byte COMMAND_SERIAL_DATA = 247; // 0xF7
        private static byte STREAM_AUDIO_COMMAND = 249; // 0xF9
        private static byte STREAM_FSLOOP_COMMAND = 250; // 0xFA
        /// <summary>
        /// Frames with opcode 251 carry tracking generator commands; SetTGFreq, SetTGAtten and
        /// TGSweep send their payloads under it instead of the default 0xF3.
        /// </summary>
        private static byte COMMAND_TO_TG = 251; // 0xFB
        private static byte COMMAND_TG_DATA = 253; // 0xFD

        /// <summary>
        /// The payload is ended by SLIP_END, and a payload byte equal to SLIP_END or SLIP_ESC is
        /// sent as SLIP_ESC followed by SLIP_ESC_END or SLIP_ESC_ESC, so the end marker never
        /// appears inside the data.
        /// </summary>
        private static byte SLIP_END = 192;  // 0xC0
        private static byte SLIP_ESC = 219;  // 0xDB
        private static byte SLIP_ESC_END = 220; // 0xDC
        private static byte SLIP_ESC_ESC = 221; // 0xDD

        /// <summary>
        /// Public calls return these codes, with 0 for success; GetSomeData reports its own 5 and
        /// 6, which its callers pass straight through.
        /// </summary>
        private static int ERROR_HOUND_NOT_FOUND = 100;
        private static int ERROR_PACKET_HEADER_NOT_FOUND = 101;
        private static int ERROR_WRITE_FAILED = 102;
        private static int ERROR_WRONG_NUM_READ = 103;
        private static int ERROR_READ_TIMEOUT = 104;
        private static int ERROR_DEVICE_NOT_LOADED = 105;
        private static int ERROR_MISSING_DATA = 106;
        private static int ERROR_EXTRA_DATA = 107;
        private static int ERROR_TG_NOT_FOUND = 110;
        private static int ERROR_OUT_OF_RANGE = 200;
        private static int ERROR_NO_EXT_REF = 201;


        /// <summary>
        /// Calibration tables filled by ReadCalTable; the flatness tables hold four attenuation
        /// rows each, 4 × 150 points 1 MHz apart for the low band and 4 × 426 points 10 MHz apart
        /// from 150 MHz for the high band, as CalcIFClip indexes them.
        /// </summary>
        private static byte[] LFPreampRolloff = new byte[16];
        private static byte[] LowBandFlatness = new byte[600];
        private static byte[] HighBandFlatness = new byte[1704];
        /// <summary>
        /// Linear power factors, each flash byte times 0.01, indexed 0 to 50 in 5 kHz steps of IF
        /// frequency by ProcessNBChunk and GetFSCorrection.
        /// </summary>
        private static double[] IFCorrections10_7 = new double[52];
        private static double[] IFCorrections2_9 = new double[52];
        /// <summary>
        /// Preamp gain per frequency point in tenths of a dB, with the same point spacing as one
        /// flatness row of the same band.
        /// </summary>
        private static byte[] LowBandPreamp = new byte[150];
        private static byte[] HighBandPreamp = new byte[426];
        private static byte version;
        /// <summary>
        /// IF loss bytes for the low and high band in tenths of a dB; CalcIFClip adds them and
        /// takes them back out when IF 1 is selected.
        /// </summary>
        private static byte IFLOSS10_7B0;
        private static byte IFLOSS10_7B1;
        private static byte BBGAIN;
        private static ushort GainLow2Mid;
        /// <summary>
        /// Little-endian words from flash: GainLow2Mid and GainMid2High feed the sensitivity
        /// corrections in CalcIFClip at 0.02 dB per count, and the IFClip words sit around 32768 in
        /// thousandths of a dB.
        /// </summary>
        private static ushort GainMid2High;
        private static ushort IFClipHB150;
        private static ushort IFClipLB150;
        /// <summary>
        /// Crystal offset word around 32768 in parts per billion; ReadCalTable turns it into
        /// OSCFREQ, so 33768 gives a ratio of 1.000001.
        /// </summary>
        private static ushort TCXO_Ofs;
        private static ushort CalLevel;
        /// <summary>
        /// Starts at 1, so SetDecimation(1) sends nothing until another factor has been set; the
        /// value divides NATSPAN and scales RBW, decimator flatness and the read wait in
        /// GetSomeData.
        /// </summary>
        private static int lastDecimation = 1;

        /// <summary>
        /// Set at the end of Initialize; sweeps, configure calls and IQ calls return
        /// ERROR_DEVICE_NOT_LOADED while it is false.
        /// </summary>
        private static bool FTDeviceOK = false;
        private static bool Wait4ever = false;
        private static bool hasError = false;
        /// <summary>
        /// Starts at 2, which matches neither IF choice, so the first SelectIFFreq always sends its
        /// command.
        /// </summary>
        private static int lastIFSelected = 2;
        private static int lastBand;
        private static int lastRef = 0;
        /// <summary>
        /// Starts at -1 so the first configure call always switches the clock; until then ADCCLK,
        /// NATSPAN and IF_FREQ treat any nonzero value, -1 included, as the 468750 Hz clock.
        /// </summary>
        private static int lastClock = -1;
        /// <summary>
        /// Any nonzero value means the preamp is on, which makes CalcIFClip subtract the calibrated
        /// preamp gain.
        /// </summary>
        private static int lastPreamp = 0;
        /// <summary>
        /// Selects the 4e-9 instead of the 2.5e-9 dB per Hz high band slope in CalcIFClip.
        /// </summary>
        private static bool m_HasPreamp = true;
        private static bool m_hasTG = false;
        /// <summary>
        /// -1 matches none of 0, 1 and 2, so SHAPI_ConfigureFast sends the sensitivity on its first
        /// call.
        /// </summary>
        private static int lastSensitivity = -1;
        /// <summary>
        /// Attenuation in dB, always a multiple of 5 once SetAtten has run; CalcIFClip divides it
        /// by 5 to pick a flatness row.
        /// </summary>
        private static int lastAtten = 10;
        /// <summary>
        /// Ratio of true to nominal reference; it multiplies the clocks, the IF and every requested
        /// frequency, so 1.0 means no correction.
        /// </summary>
        private static double OSCFREQ = 1.0;

        /// <summary>
        /// Public so a caller can point at another path before SHAPI_Initialize launches it with
        /// UseShellExecute off.
        /// </summary>
        public static string myPipeExe = "HOUND2PIPE.exe";
        private static System.IO.Pipes.NamedPipeClientStream pipeClient;

        /// <summary>
        /// 262148 bytes is a 4 byte header plus 65536 samples of 4 bytes, the largest reply
        /// GetSomeData asks for; ReadFileSafe reads every reply into it from index 0, overwriting
        /// the last one.
        /// </summary>
        private static byte[] inBuf = new byte[262148];
        /// <summary>
        /// Payload staging area: each command writes up to five bytes here and SendSLIP copies
        /// them, escaped, into the frame.
        /// </summary>
        private static byte[] outbuf = new byte[16];

        /// <summary>
        /// The callback only raises AsyncReadFinished, which ReadFileSafe polls instead of blocking
        /// in EndRead.
        /// </summary>
        private static AsyncCallback callBack = new AsyncCallback(AsyncRead);
        private static bool AsyncReadFinished = false;

        // processing variables
        private static int gAvgCount = 1;
        private static bool getAudioFFT = false;

        /// <summary>
        /// Window for the slow sweep, built by SHAPI_GetSlowSweep at the FFT size and read by
        /// ProcessNBChunk, so it must match the FFT size of the chunk being processed.
        /// </summary>
        private static double[] dWindow;
        /// <summary>
        /// Results of SetBestFracStep: the pri values program the LO for the main reading and the
        /// sec values the LO for the second reading used for image removal; each LOOffset is the
        /// gap between the wanted and the synthesised LO that ProcessNBChunk removes digitally.
        /// </summary>
        private static int pri_frac_denominator;
        private static int pri_frac_numerator;
        private static int pri_intfreq;
        private static int pri_div;
        private static int sec_frac_denominator;
        private static int sec_frac_numerator;
        private static int sec_intfreq;
        private static int sec_div;
        private static double pri_LOOffset;
        private static double pri_LOIdeal;
        private static double pri_LOActual;
        private static double sec_LOOffset;
        private static double sec_LOIdeal;
        private static double sec_LOActual;

        private static double lastChannelPower;
        private static double lastChannelFreq;
        private static double peakFMFreq;
        private static double peakAMFreq;
        /// <summary>
        /// Set by SetBestFracStep: 1 when the centre is below 20 MHz, where both readings use the
        /// centre plus the IF.
        /// </summary>
        private static int imageRejectMode = 0;

        /// <summary>
        /// Raw sample stores for fast sweep chunks, 512 samples per 200 kHz step; pIQsmpcnt is the
        /// step count they were sized for in ProcFSChunk.
        /// </summary>
        private static int[] pIRawBig;
        private static int[] pQRawBig;
        private static int pIQsmpcnt = 0;

        //===================================================== Networking
        private static void AsyncRead(IAsyncResult result)
        {
            // Runs on another thread when a BeginRead completes; the flag is a plain bool polled
            // by ReadFileSafe.
            AsyncReadFinished = true;
        }

        /// <summary>
        /// Reads sizeToRead bytes into inBuf from index 0 within timeoutms, chaining BeginRead
        /// calls at the running offset because one pipe read can return fewer bytes than asked: a
        /// 2048 byte request answered with 1500 bytes is followed by a read of 548 bytes at offset
        /// 1500. It polls the flag every millisecond and returns the byte count. If the deadline
        /// passes with a read still pending it beeps, sends the exit command, closes the pipe and
        /// returns 0.
        /// </summary>
        private static int ReadFileSafe(int sizeToRead, int timeoutms)
        {
            int rightNow = System.Environment.TickCount;
            // TickCount counts milliseconds, so finishTime is the deadline on the same clock.
            int finishTime = rightNow + timeoutms;
            int amountRead = 0;
            AsyncReadFinished = false;
            IAsyncResult AR = pipeClient.BeginRead(inBuf, 0, sizeToRead, callBack, null);
            while (rightNow < finishTime)
            {
                if (AsyncReadFinished)
                {
                    int size = pipeClient.EndRead(AR);
                    amountRead += size;
                    // Breaking here leaves AsyncReadFinished true, which lets the check after the
                    // loop return the count.
                    if (amountRead >= sizeToRead)
                        break;
                    AsyncReadFinished = false;
                    AR = pipeClient.BeginRead(inBuf, amountRead, sizeToRead - amountRead, callBack, null);
                }
                else
                {
                    System.Threading.Thread.Sleep(1);
                }
                rightNow = System.Environment.TickCount;
            }
            // Reached with the flag false only when time ran out with a read outstanding; the pipe
            // is closed after this, so later commands need a new SHAPI_Initialize.
            if (AsyncReadFinished == false)
            {
                SystemSounds.Beep.Play();
                CyclePortsExit();
                return 0;
            }
            return amountRead;
        }
        /// <summary>
        /// Starts the helper fresh and opens the device: helpers already running under that process
        /// name are killed, the new one starts with argument "A" and no window, the client
        /// connects, the open command and recalibration go out, FTDeviceOK is set, and a raw
        /// tracking generator probe decides m_hasTG.
        /// </summary>
        private static void Initialize()
        {
            // Start the pipe exe
            Process pipeProc = new Process();
            Process[] processByName;
            processByName = Process.GetProcessesByName("HOUND2PIPE");
            for (int i = 0; i < processByName.Count(); i++)
            {
                processByName[i].Kill();
            }
            // One second for the killed helpers to exit before the new one is launched.
            System.Threading.Thread.Sleep(1000);

            pipeProc.StartInfo.UseShellExecute = false;
            pipeProc.StartInfo.FileName = myPipeExe;
            pipeProc.StartInfo.Arguments = "A";
            pipeProc.StartInfo.CreateNoWindow = true;
            pipeProc.Start();

            // Another second for the new helper to create its pipe; Connect without a timeout then
            // blocks until the server side exists.
            System.Threading.Thread.Sleep(1000);
            pipeClient =
                    new NamedPipeClientStream(".", "USBSADATAA",
                        PipeDirection.InOut);
            pipeClient.Connect();
            // Message mode keeps each write from the helper as one unit on reads; only Windows
            // has it, and elsewhere ReadFileSafe gathers a reply from byte mode reads instead.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                pipeClient.ReadMode = PipeTransmissionMode.Message;
            System.Threading.Thread.Sleep(50);
            // Open the device
            outbuf[0] = 76; outbuf[1] = 0; outbuf[2] = 0;
            // The open command is a five byte payload sent with the default opcode and no reply
            // expected.
            outbuf[3] = 76; outbuf[4] = 66;
            SendSLIP(5);

            // Recalibration finishes before FTDeviceOK is set, since configure and sweep calls
            // check only that flag.
            ReCal9864();
            FTDeviceOK = true;

            // Check if the device has a tracking generator.
            byte[] buf = new byte[10];
            // The probe bypasses SendSLIP: four raw bytes without framing, and the reply is read
            // with a blocking Read of up to 8 bytes into the same local buffer.
            buf[0] = 0x54; buf[1] = 0x47; buf[2] = 63;
            pipeClient.Write(buf, 0, 4);
            pipeClient.Flush();
            pipeClient.Read(buf, 0, 8);
            // A first reply byte of 78 clears m_hasTG; any other byte sets it.
            if (buf[0] == 78)
                m_hasTG = false;
            else
               m_hasTG = true;
        }
        /// <summary>
        /// Sends a raw four byte command, not SLIP framed, then waits 2.5 seconds; the pipe stays
        /// open and the result is 0 in every case.
        /// </summary>
        public static int CycleThePorts()
        {
            byte[] buf = new byte[4];
            buf[0] = 80; buf[1] = 0x52;
            buf[2] = 0x45; buf[3] = 0;
            pipeClient.Write(buf, 0, 4);
            pipeClient.Flush();
            System.Threading.Thread.Sleep(2500);
            return 0;
        }

        /// <summary>
        /// Sends a raw four byte command and closes the pipe; pipeClient is unusable until
        /// Initialize creates a new one. ReadFileSafe calls this on a timeout.
        /// </summary>
        private static void CyclePortsExit()
        {
            byte[] buf = new byte[4];
            buf[0] = 88; buf[1] = 0x49;
            buf[2] = 0x54; buf[3] = 0;
            pipeClient.Write(buf, 0, 4);
            pipeClient.Flush();
            pipeClient.Close();
        }

        /// <summary>
        /// Frames one command: byte 0 is the opcode, byte 1 the escaped length including the end
        /// marker, bytes 2 onward the escaped payload and SLIP_END, and bytes 12 to 15 the expected
        /// reply size, low byte first. For payload 73, 14, 16 nothing needs escaping, so bytes 2 to
        /// 5 are 73, 14, 16, 192 and byte 1 is 4; a payload byte of 192 would become 219, 220 and
        /// raise byte 1 to 5. All 16 bytes are written and flushed.
        /// </summary>
        private static void SendSLIP(int count, byte opcode, uint size)
        {
            byte[] buf = new byte[16];
            byte inc = 2;
            buf[0] = opcode;
            for (byte i = 0; i < count; i++)
            {
                if (outbuf[i] == SLIP_END)
                {
                    buf[inc++] = SLIP_ESC;
                    buf[inc++] = SLIP_ESC_END;
                }
                else if (outbuf[i] == SLIP_ESC)
                {
                    buf[inc++] = SLIP_ESC;
                    buf[inc++] = SLIP_ESC_ESC;
                }
                else
                {
                    buf[inc++] = outbuf[i];
                }
            }
            buf[inc++] = SLIP_END;
            // inc stands one past the end marker, so inc − 2 counts the escaped payload plus the
            // marker.
            buf[1] = (byte)(inc - 2);
            buf[12] = (byte)(size % 256);
            buf[13] = (byte)((size >> 8) % 256);
            buf[14] = (byte)((size >> 16) % 256);
            buf[15] = (byte)((size >> 24) % 256);
            pipeClient.Write(buf, 0, 16);
            pipeClient.Flush();
            // Every framed command therefore costs at least 6 ms, which adds up over the 1024
            // requests of ReadCalTable.
            System.Threading.Thread.Sleep(6);
        }
        /// <summary>
        /// Commands with no reply: opcode 0xF3 and a reply size of 0.
        /// </summary>
        private static void SendSLIP(int count)
        {
            SendSLIP(count, 0xF3, 0);
        }
        /// <summary>
        /// Sets the mixer to low sensitivity
        /// </summary>
        private static void SetLowSensitivity()
        {
            // Low, mid and high differ only in which of the two gain registers gets 0x80: the
            // first for low, the second for high, neither for mid.
            outbuf[0] = 73; outbuf[1] = 6; outbuf[2] = 0x80;  //Gain bit
            SendSLIP(3);

            outbuf[0] = 73; outbuf[1] = 12; outbuf[2] = 0x00;  //Second gain
            SendSLIP(3);
            // CalcIFClip reads this: 0 adds ifLoss to the clip level and 2 subtracts mixLoss.
            lastSensitivity = 0;
        }
        /// <summary>
        /// Sets the mixer in high gain.
        /// </summary>
        private static void SetHighSensitivity()
        {
            outbuf[0] = 73; outbuf[1] = 6; outbuf[2] = 0x00;  //Gain bit
            SendSLIP(3);

            outbuf[0] = 73; outbuf[1] = 12; outbuf[2] = 0x80;  //Second gain
            SendSLIP(3);
            // Value 2 makes CalcIFClip subtract mixLoss from the clip level.
            lastSensitivity = 2;
        }
        /// <summary>
        /// Sets the mixer in mid sensitivity.
        /// </summary>
        private static void SetMidSensitivity()
        {
            outbuf[0] = 73; outbuf[1] = 6; outbuf[2] = 0x00;  //Gain bit
            SendSLIP(3);

            outbuf[0] = 73; outbuf[1] = 12; outbuf[2] = 0x00;  //Second gain
            SendSLIP(3);
            // Value 1 leaves the sensitivity terms of CalcIFClip out.
            lastSensitivity = 1;
        }
        /// <summary>
        /// Sets the High Band PLL at a given Freq LO
        /// </summary>
        /// <param name="freq"></param>
        private static void SetLOHB(int intfreq, int numerator, int denominator, int divisor)
        {
            // Programs the high band LO in four commands: a control word whose byte 2 is 0x86 plus
            // 16 times divisor, the divider select 68 with 4, the modulus word and the frequency
            // word. Denominator 97 gives modulus bytes 3 and 4 of 128 + 97/32 = 131 and (97 %
            // 32)·8 + 1 = 9. Intfreq 241 and numerator 37 give frequency bytes 120, then 128 for
            // the odd intfreq plus 37/32 = 1, so 129, and (37 % 32)·8 = 40.
            outbuf[0] = 76; outbuf[1] = 0; outbuf[2] = 0x86;
            outbuf[3] = 0x41;
            outbuf[4] = 0xbc;
            outbuf[2] += (byte)(16 * divisor);
            SendSLIP(5);
            outbuf[0] = 68; outbuf[1] = 4;
            SendSLIP(2);
            outbuf[0] = 76; outbuf[1] = 8;
            outbuf[2] = 0; outbuf[3] = (byte)(128 + denominator / 32);
            outbuf[4] = (byte)(((denominator % 32)) * 8 + 1);
            SendSLIP(5);

            outbuf[0] = 76; outbuf[1] = 0;
            outbuf[2] = (byte)(intfreq / 2);
            outbuf[3] = 0;
            if ((intfreq % 2) == 1)
            {
                outbuf[3] = 128;
            }
            int lsword = numerator % 32;
            int msword = numerator / 32;
            outbuf[3] += (byte)msword;
            outbuf[4] = (byte)(lsword * 8);
            SendSLIP(5);
        }
        /// <summary>
        /// Sets the Lower Band PLL Freq
        /// </summary>
        /// <param name="freq"></param>
        private static void SetLOLB(int intfreq, int numerator, int denominator, int divisor)
        {
            //Optimize our prescaler
            int preselect = 1;
            // Splits divisor − 3 between bottomdiv, filled first up to 3, and preselect, which
            // starts at 1 and takes the rest: divisor 6 ends with preselect 1 and bottomdiv 2,
            // divisor 9 with preselect 3 and bottomdiv 3, and a divisor of 4 or less leaves
            // preselect 1 and bottomdiv 0.
            int bottomdiv = 0;
            while (preselect + bottomdiv < divisor - 3)
            {
                if (bottomdiv == 3)
                {
                    preselect++;
                }
                else
                {
                    bottomdiv++;
                }
            }

            // Same four commands as SetLOHB, except that byte 2 of the control word takes
            // preselect instead of divisor and the divider select sends bottomdiv instead of 4.
            outbuf[0] = 76; outbuf[1] = 0; outbuf[2] = 0x86;
            outbuf[3] = 0x41;
            outbuf[4] = 0xbc;
            outbuf[2] += (byte)(16 * preselect);
            SendSLIP(5);
            outbuf[0] = 68; outbuf[1] = (byte)bottomdiv;
            SendSLIP(2);

            outbuf[0] = 76; outbuf[1] = 8;
            outbuf[2] = 0; outbuf[3] = (byte)(128 + denominator / 32);
            outbuf[4] = (byte)(((denominator % 32)) * 8 + 1);
            SendSLIP(5);

            outbuf[0] = 76; outbuf[1] = 0;
            outbuf[2] = (byte)(intfreq / 2);
            outbuf[3] = 0;
            if ((intfreq % 2) == 1)
            {
                outbuf[3] = 128;
            }
            int lsword = numerator % 32;
            int msword = numerator / 32;
            outbuf[3] += (byte)msword;
            outbuf[4] = (byte)(lsword * 8);
            SendSLIP(5);
        }
        private static void SetADF4350Freq(double freq)
        {
            // Packs freq into the frequency word layout of the LO setters: byte 2 counts whole
            // steps of 20, bit 128 of byte 3 adds 10, and the rest is counted in tenths split into
            // five high and five low bits. For 2415.5, byte 2 is 120, the remaining 15.5 sets bit
            // 128 and leaves 5.5, numerator 55, so byte 3 is 129 and byte 4 is 23·8 = 184.
            outbuf[0] = 76; outbuf[1] = 0;
            outbuf[2] = (byte)(Math.Floor(freq / 20));
            freq -= outbuf[2] * 20;
            outbuf[3] = 0;
            if (freq >= 10)
            {
                outbuf[3] = 128;
                freq -= 10;
            }
            int numerator = (byte)(Math.Floor(freq * 10));
            int lsword = numerator % 32;
            int msword = numerator / 32;
            outbuf[3] += (byte)msword;
            outbuf[4] = (byte)(lsword * 8);
            SendSLIP(5);
        }
        private static void SetDecimation(int factor)
        {
            // Nothing is sent when the factor is unchanged. Register 14 gets 16 + factor − 1, so
            // factor 4 sends 19, and the range checks of the configure calls keep it between 16
            // and 31.
            if (factor == lastDecimation)
                return;
            outbuf[0] = 73; outbuf[1] = 14; outbuf[2] = (byte)(16 + factor - 1);
            SendSLIP(3);
            lastDecimation = factor;
        }
        private static void SetAtten(double atten)
        {
            // Rounds to whole 5 dB steps and sends the step count: 12 dB sends 2 and stores 10, 13
            // dB sends 3 and stores 15.
            outbuf[0] = 65;
            outbuf[1] = (byte)(Math.Floor(atten * 0.2 + 0.5));
            SendSLIP(2);
            lastAtten = (byte)(5.0 * Math.Floor(atten * 0.2 + 0.5));
        }
        private static void SetBand(int band)
        {
            // Band 0 sends 3 and any other value sends 4 under command 68, the command SetLOHB and
            // SetLOLB also use for their divider select; lastBand keeps the value as passed.
            outbuf[0] = 68; outbuf[1] = 3;
            if (band != 0)
            {
                outbuf[1] = 0x4;
            }
            SendSLIP(2);
            lastBand = band;
        }
        private static void ReCal9864()
        {
            //Special calibration routine to reregister the SA9864
            outbuf[0] = 73; outbuf[1] = 00; outbuf[2] = 0x75;
            // Five register writes with 150 ms after each, so one recalibration takes at least 780
            // ms; Initialize and every clock switch run it.
            SendSLIP(3);
            System.Threading.Thread.Sleep(150);
            outbuf[0] = 73; outbuf[1] = 56; outbuf[2] = 0x03;
            SendSLIP(3);
            System.Threading.Thread.Sleep(150);
            outbuf[0] = 73; outbuf[1] = 00; outbuf[2] = 0x74;
            SendSLIP(3);
            System.Threading.Thread.Sleep(150);
            outbuf[0] = 73; outbuf[1] = 00; outbuf[2] = 0x70;
            SendSLIP(3);
            System.Threading.Thread.Sleep(150);
            outbuf[0] = 73; outbuf[1] = 56; outbuf[2] = 0x00;
            SendSLIP(3);
            System.Threading.Thread.Sleep(150);
        }
        private static void QuickSetLO(double freq)
        {
            // Doubles freq until it reaches 2.2 GHz, counting the doublings as the divisor, then
            // splits the result into whole 10 MHz units and a remainder in 100 kHz steps over a
            // denominator of 100. For 433.92 MHz three doublings give 3471.36 MHz, so intfreq is
            // 347 and numerator 13; anything above 149.9 MHz goes to the high band LO.
            int divisor = 0;
            double sensefreq = freq;
            while (sensefreq < 2200000000.0)
            {
                sensefreq *= 2.0;
                divisor += 1;
            }
            int intfreq = (int)Math.Floor(sensefreq / 10000000.0);
            int numerator = (int)Math.Floor((sensefreq
                - intfreq * 10000000.0) / 100000.0);
            if (freq > 149900000.0)
            {
                SetLOHB(intfreq, numerator, 100, divisor);
            }
            else
            {
                SetLOLB(intfreq, numerator, 100, divisor);
            }
        }
        //=============================================
        // Tracking Generator commands

        private static int SH_TGSetup(int CountPer200K, int InitialCount)
        {
            // Load the reference
            outbuf[0] = 79;
            // Command 79 with 2, or with 0 when CountPer200K is 0, then after 25 ms command 71
            // with both counts as 16 bit little-endian values; only the low 16 bits of each are
            // sent. The result is 0 in every case.
            outbuf[1] = 2;
            if (CountPer200K == 0)
            {
                outbuf[1] = 0;
            }
            SendSLIP(2);
            System.Threading.Thread.Sleep(25);
            outbuf[0] = 71; outbuf[1] = (byte)(CountPer200K % 256);
            outbuf[2] = (byte)((CountPer200K >> 8) % 256);
            outbuf[3] = (byte)(InitialCount % 256);
            outbuf[4] = (byte)((InitialCount >> 8) % 256);
            SendSLIP(5);
            return 0;
        }

        private static int SetTGFreq(double freq)
        {
            // The frequency is multiplied by 0.1 and truncated, so 2.4e9 becomes 240000000 and any
            // part below ten units is lost; the four bytes go low first under the tracking
            // generator opcode.
            uint tgfreq = (uint)(freq * 0.1);
            outbuf[0] = 70;
            outbuf[1] = (byte)(tgfreq % 256);
            outbuf[2] = (byte)((tgfreq >> 8) % 256);
            outbuf[3] = (byte)((tgfreq >> 16) % 256);
            outbuf[4] = (byte)((tgfreq >> 24) % 256);
            SendSLIP(5, COMMAND_TO_TG, 0);
            return 0;
        }

        private static int SetTGAtten(byte iAtten)
        {
            // The attenuation byte goes out unchanged, without the 5 dB rounding of SetAtten.
            outbuf[0] = 65;
            outbuf[1] = iAtten;
            SendSLIP(2, COMMAND_TO_TG, 0);

            return 0;
        }

        private static int TGSweep(double startFreq, double stepFreq, int count)
        {
            // Three tracking generator commands: start and step, each multiplied by 0.1 and
            // truncated as in SetTGFreq, then the point count as a 16 bit value.
            uint tgstart = (uint)(startFreq * 0.1);
            uint tgstep = (uint)(stepFreq * 0.1);
            outbuf[0] = 83;
            outbuf[1] = (byte)(tgstart % 256);
            outbuf[2] = (byte)((tgstart >> 8) % 256);
            outbuf[3] = (byte)((tgstart >> 16) % 256);
            outbuf[4] = (byte)((tgstart >> 24) % 256);
            SendSLIP(5, COMMAND_TO_TG, 0);
            outbuf[0] = 84;
            outbuf[1] = (byte)(tgstep % 256);
            outbuf[2] = (byte)((tgstep >> 8) % 256);
            outbuf[3] = (byte)((tgstep >> 16) % 256);
            outbuf[4] = (byte)((tgstep >> 24) % 256);
            SendSLIP(5, COMMAND_TO_TG, 0);
            outbuf[0] = 71; outbuf[1] = (byte)(count % 256);
            outbuf[2] = (byte)((count >> 8) % 256);
            SendSLIP(3, COMMAND_TO_TG, 0);
            return 0;
        }
        //================================================ Networking

        private static void PurgeBuffers()
        {
            // Drains pending reply bytes in 16384 byte reads with a 25 ms timeout, stopping at the
            // first read that returns 0.
            while (ReadFileSafe(16384, 25) > 0)
                ;
        }
        private static int GetClearLeftoverData()
        {
            return 0;
        }

        /// <summary>
        /// Gets a packet of IQ data off the SA44B. Each sample comes in as 2 bytes for the I data followed by
        /// 2 bytes for the Q data, low byte first, after a 4 byte header. I is first, then Q.
        /// You must give it a big enough array to hold data.
        /// </summary>
        /// <param name="bufI">buffer for I data</param>
        /// <param name="bufQ">bufffer for Q data</param>
        /// <returns>0 when data is good.</returns>
        private static int GetSomeData(int[] bufI, int[] bufQ, uint size)
        {
            // Requests size IQ samples in blocks of 512, with size / 512 in byte 1, so 65536
            // samples send 128. The reply is expected as a 4 byte header plus 4 bytes per sample,
            // 262148 bytes for 65536 samples, and size must stay within what inBuf holds.
            outbuf[0] = 83; outbuf[1] = (byte)(size / 512);
            uint i, k, j, iValue;
            int val;
            int sizeneeded = 4 + (int)size * 4;
            SendSLIP(2, COMMAND_WITH_DATA, (uint)sizeneeded);
            // Waits for roughly the capture time before reading: 25 + 0.0022 · size · (1 +
            // lastDecimation) ms, so 65536 samples at decimation 1 wait about 313 ms.
            int sleeptime = (int)(25.0 + 0.0022 * size * (1 + lastDecimation));
            System.Threading.Thread.Sleep(sleeptime);
            int amountread = ReadFileSafe(sizeneeded, 1250);
            // A short reply or a wrong header drains the pipe and returns 5 or 6, leaving bufI and
            // bufQ untouched.
            if (amountread != sizeneeded)
            {
                PurgeBuffers();
                return 5;
            }
            if ((inBuf[0] != 0xA5) || (inBuf[1] != 0x5A)
                || (inBuf[2] != 0xF0) || (inBuf[3] != 0x0F))
            {
                PurgeBuffers();
                return 6;
            }

            k = 4;
            for (i = 0; i < size; i++)
            {
                iValue = inBuf[k++];
                j = inBuf[k++];
                val = (int)iValue + (int)j * 256;
                if (val >= 32768)
                    val -= 65536;
                bufI[i] = val;
                iValue = inBuf[k++];
                j = inBuf[k++];
                val = (int)iValue + (int)j * 256;
                if (val >= 32768)
                    val -= 65536;
                bufQ[i] = val;
            }
            return 0;
        }

        private static void GetSerialData(int bytecount)
        {
            // The returned count is dropped; callers read the reply from inBuf[0] onward.
            ReadFileSafe(bytecount, 2500);
        }
        private static int GetPartialData(int[] bufI, int[] bufQ, uint offset)
        {
            // Reads one 512 sample block of 2048 bytes with no header and decodes it into bufI and
            // bufQ from offset; the byte count it returns is what the fast sweep chunk readers
            // test for 0.
            uint i, k, j;
            int val;
            int amountread = ReadFileSafe(2048, 1000);
            k = 0;
            for (i = offset; i < offset + 512; i++)
            {
                uint iValue = inBuf[k++];
                j = inBuf[k++];
                val = (int)iValue + (int)j * 256;
                if (val >= 32768)
                    val -= 65536;
                bufI[i] = val;
                iValue = inBuf[k++];
                j = inBuf[k++];
                val = (int)iValue + (int)j * 256;
                if (val >= 32768)
                    val -= 65536;
                bufQ[i] = val;
            }
            return amountread;
        }
        private static int GetStreamingPacket(Int32[] bufI, Int32[] bufQ, uint offset)
        {
            // One 4096 sample block of 16384 bytes within 250 ms; anything shorter returns
            // ERROR_READ_TIMEOUT before bufI and bufQ are touched.
            uint i;
            Int32 val;
            int amountread = ReadFileSafe(16384, 250);
            if (amountread < 16384)
                return ERROR_READ_TIMEOUT;
            amountread = 0;
            for (i = offset; i < offset + 4096; i++)
            {
                uint iValue = inBuf[amountread++];
                uint j = inBuf[amountread++];
                val = (int)iValue + (int)j * 256;
                if (val >= 32768)
                    val -= 65536;
                bufI[i] = val;
                iValue = inBuf[amountread++];
                j = inBuf[amountread++];
                val = (int)iValue + (int)j * 256;
                if (val >= 32768)
                    val -= 65536;
                bufQ[i] = val;
            }
            return 0;
        }
        //==================================Low Level Commands

        private static int findHeader()
        {
            // Reads four bytes and discards them; the result is 1 whatever was read.
            ReadFileSafe(4, 100);
            return 1;
        }

        private static int GetExtRef()
        {
            // Asks for one lock status byte. 0 returns 0 at once and a value equal to lastClock
            // returns that value; otherwise the status is asked again, and if it is still nonzero
            // command 67, 1 goes out, 250 ms pass and lastClock becomes 1, which also moves
            // ADCCLK, NATSPAN and IF_FREQ to their 468750 Hz values.
            outbuf[0] = 67; outbuf[1] = 2;
            SendSLIP(2, COMMAND_SERIAL_DATA, 1);
            GetSerialData(1);
            int Extlocked = inBuf[0];
            if (Extlocked == 0)
                return Extlocked;
            if (lastClock == Extlocked)
                return lastClock;
            if (Extlocked > 0)
            {
                outbuf[0] = 67; outbuf[1] = 2;
                SendSLIP(2, COMMAND_SERIAL_DATA, 1);
                GetSerialData(1);
                if (inBuf[0] == 0)
                    return 0;
                outbuf[0] = 67; outbuf[1] = 1;
                SendSLIP(2);
                System.Threading.Thread.Sleep(250);
                lastClock = 1;
            }
            return 1;
        }
        /// <summary>
        /// Selects either the 10.7MHz or 2.1MHz IFs
        /// </summary>
        /// <param name="f">0 is 10.7 MHz IF, 1 is 2.1MHz IF</param>
        private static void SelectIFFreq(byte f)
        {
            // The command is skipped when f matches the cache; IF_FREQ, CalcIFClip and
            // ProcessNBChunk all read lastIFSelected.
            if (lastIFSelected == f)
                return;
            outbuf[0] = 70; outbuf[1] = f;
            SendSLIP(2);
            lastIFSelected = f;
        }
        private static void Sleep(int ms)
        {
            System.Threading.Thread.Sleep(ms);
        }
        private static void SwitchClockTo(int clkvalue)
        {
            // The cache is set first so ADCCLK already reflects the new clock; command 67 carries
            // 8 + clkvalue, so clock 1 sends 9, and 250 ms and a full recalibration follow.
            lastClock = clkvalue;
            outbuf[0] = 67; outbuf[1] = (byte)(8 + clkvalue);
            SendSLIP(2);
            Sleep(250);
            ReCal9864();
        }
        /// <summary>
        /// Returns the clipping level for a given RF freq. Takes into account IF clip and RF clip and loss
        /// </summary>
        /// <param name="freq"></param>
        /// <returns></returns>
        private static double CalcIFClip(double freq)
        {
            // Attenuation index 0 to 5 from lastAtten in dB; it selects the 150 point low band or
            // 426 point high band flatness row, and the flash holds rows for 0 to 15 dB only, so
            // 20 and 25 dB use the 15 dB row.
            int iatten = (int)Math.Floor(0.1 + lastAtten / 5.0);
            int flatrow = Math.Min(iatten, 3);
            // Builds the dBm level that a power of 1.0 stands for at freq, which TodBm then
            // offsets by 10·log10 of a measured power. bottom starts at −10.5 dB and takes the
            // band's clip word, IF loss and sensitivity terms; att adds 5 dB per attenuator step,
            // flatness adds the interpolated calibration curve, and prmad removes the preamp gain
            // when the preamp is on.
            bool preampon = (lastPreamp != 0);
            // Slope in dB per Hz for the high band; at 1 GHz it adds 4 dB on a unit with a preamp
            // and 2.5 dB otherwise.
            double decimatorrolloff = 2.5e-9;
            if (m_HasPreamp)
                decimatorrolloff = 4e-9;
            bool IF2_9 = (lastIFSelected == 1);
            double bottom = -10.5;
            double flatness = 0;
            double prmad = 0;
            double att;
            int freqint;
            int freq2int;
            double freqfrac;
            // With GainMid2High of 500, mixLoss is 500·0.02 + 12 − 2.56 = 19.44 dB; ifLoss is
            // built the same way from GainLow2Mid with 16 dB.
            double mixLoss = GainMid2High * 0.02 + 12.0 - 2.56;
            double ifLoss = GainLow2Mid * 0.02 + 16.0 - 2.56;

            if (freq < 150000000.0)
            {
                // The clip word counts thousandths of a dB around 32768, so 33268 raises bottom by
                // 0.5 dB; the IF loss byte adds tenths of a dB.
                bottom = bottom + (IFClipLB150 - 32768) * 0.001 + IFLOSS10_7B0 * 0.1;
            }
            else
            {
                bottom = bottom + (IFClipHB150 - 32768) * 0.001 + IFLOSS10_7B1 * 0.1;
            }

            if (lastSensitivity == 0)
                bottom += ifLoss;

            if (lastSensitivity == 2)
                bottom -= mixLoss;

            att = iatten * 5.0;
            if (freq < 150000000.0)
            {
                // Low band points are 1 MHz apart from 1 MHz: 10.5 MHz gives freqint 9, freq2int
                // 10 and freqfrac 0.5, an even blend of entries 9 and 10 in the chosen row; below
                // 1 MHz both indices clamp to 0.
                freqint = (int)Math.Floor((freq - 1000000) / 1000000);
                freq2int = freqint + 1;
                freqfrac = (freq - 1000000) / 1000000 - freqint;
                if (freq2int > 149)
                {
                    freq2int = 149;
                    freqint = 149;
                }
                if (freqint < 0)
                {
                    freqint = 0;
                    freq2int = 0;
                }
                flatness = LowBandFlatness[flatrow * 150 + freqint] * (1.0 - freqfrac)
                        + LowBandFlatness[flatrow * 150 + freq2int] * freqfrac;

                // Low band flatness bytes sit around 128 at 1/32 dB per count, so 160 adds 1 dB.
                flatness = (flatness - 128.0) / 32.0;
                if (preampon)
                {
                    prmad = LowBandPreamp[freqint] * (1.0 - freqfrac)
                        + LowBandPreamp[freq2int] * freqfrac;
                    prmad *= 0.1;
                    // At and below 300 kHz the preamp term follows a 1/freq curve: with
                    // LFPreampRolloff[0] of 0, prmod is 240000, which at 300 kHz cancels the 0.8
                    // dB exactly and at 150 kHz leaves 0.8 dB less preamp gain than at 300 kHz.
                    if (freq <= 300000)
                    {
                        double prmod = (LFPreampRolloff[0] / 32.0 + 0.8) * 300000;
                        prmad = LowBandPreamp[0] * 0.1 - prmod / freq + 0.8;
                    }
                    else if (freq < 1000000)
                    {
                        // From 300 kHz to 1 MHz the rolloff table is read in 50 kHz steps at 1/32
                        // dB per count, indices 0 to 14 of its 16 entries; 325 kHz blends entries
                        // 0 and 1 equally.
                        freqint = (int)Math.Floor((freq - 300000) / 50000);
                        freq2int = freqint + 1;
                        freqfrac = (freq - 300000) / 50000 - freqint;
                        prmad = LowBandPreamp[0] * 0.1 - (LFPreampRolloff[freqint] * (1.0 - freqfrac) + LFPreampRolloff[freq2int] * freqfrac) / 32.0;
                    }
                }
            }
            else
            {
                // High band points are 10 MHz apart from 150 MHz, so 1 GHz gives freqint 85 with
                // no fraction; its flatness bytes count 1/16 dB around 128 and the frequency slope
                // is added on top.
                freqint = (int)Math.Floor((freq - 150000000) / 10000000);
                freq2int = freqint + 1;
                freqfrac = (freq - 150000000) / 10000000 - freqint;

                if (freq2int > 425)
                {
                    freq2int = 425;
                    freqint = 425;
                }
                if (freqint < 0)
                {
                    freqint = 0;
                    freq2int = 0;
                }
                flatness = HighBandFlatness[flatrow * 426 + freqint] * (1.0 - freqfrac)
                    + HighBandFlatness[flatrow * 426 + freq2int] * freqfrac;
                flatness = freq * decimatorrolloff + (flatness - 128.0) / 16.0;
                if (preampon)
                {
                    prmad = HighBandPreamp[freqint] * (1.0 - freqfrac)
                        + HighBandPreamp[freq2int] * freqfrac;
                    prmad *= 0.1;
                }
            }
            // Takes back the IF loss added above, so with IF 1 selected only the clip word sets
            // the base level.
            if (IF2_9)
            {
                if (freq < 150000000)
                    bottom -= IFLOSS10_7B0 * 0.1;
                else
                    bottom -= IFLOSS10_7B1 * 0.1;
            }
            return bottom + flatness + att - prmad;
        }
        /**
	 * Reads the calibration data off the first 4096 bytes of the flash
	 * chip there is a copy there.
	 */
        private static int ReadCalTable()
        {
            // Reads the first 4096 flash bytes in 1024 requests of four, each command 69, 255, 1
            // followed by the address low byte and high byte (address 0x0104 sends 4, then 1), and
            // unpacks from offset 0x70. The layout is 16 rolloff bytes, version, two IF loss
            // bytes, a gain byte, 600 low band and 1704 high band flatness bytes, 52 plus 52 IF
            // correction bytes, six 16 bit words and 150 plus 426 preamp bytes, ending at offset
            // 3128.
            int blk = 0;
            byte[] SANData = new byte[0x00001000];
            Sleep(10);

            for (blk = 0; blk < 0x1000; blk = blk + 4)
            {
                outbuf[0] = 69; outbuf[1] = 255; outbuf[2] = 1;
                outbuf[3] = (byte)(blk % 256); outbuf[4] = (byte)((blk) / 256);
                SendSLIP(5, COMMAND_SERIAL_DATA, 4);
                GetSerialData(4);
                SANData[blk] = inBuf[0];
                SANData[blk + 1] = inBuf[1];
                SANData[blk + 2] = inBuf[2];
                SANData[blk + 3] = inBuf[3];
            }

            // unpack the data
            int base1 = 0x70;
            Array.Copy(SANData, base1, LFPreampRolloff, 0, 16);
            base1 += 16;
            version = SANData[base1++];
            IFLOSS10_7B0 = SANData[base1++];
            IFLOSS10_7B1 = SANData[base1++];
            BBGAIN = SANData[base1++];
            Array.Copy(SANData, base1, LowBandFlatness, 0, 150 * 4);
            base1 += 600;
            Array.Copy(SANData, base1, HighBandFlatness, 0, 426 * 4);
            base1 += 1704;


            for (blk = 0; blk < 52; blk++)
            {
                IFCorrections10_7[blk] = SANData[base1++] * 0.01;
            }
            for (blk = 0; blk < 52; blk++)
            {
                IFCorrections2_9[blk] = SANData[base1++] * 0.01;
            }
            // Words are little-endian: bytes 0x10, 0x80 make 32784.
            GainLow2Mid = (ushort)(SANData[base1] + 256 * SANData[base1 + 1]);
            base1 += 2;
            GainMid2High = (ushort)(SANData[base1] + 256 * SANData[base1 + 1]);
            base1 += 2;

            IFClipHB150 = (ushort)(SANData[base1] + 256 * SANData[base1 + 1]);
            base1 += 2;
            IFClipLB150 = (ushort)(SANData[base1] + 256 * SANData[base1 + 1]);
            base1 += 2;
            TCXO_Ofs = (ushort)(SANData[base1] + 256 * SANData[base1 + 1]);
            base1 += 2;
            CalLevel = (ushort)(SANData[base1] + 256 * SANData[base1 + 1]);
            base1 += 2;

            // This overwrites any ratio set through SHAPI_SetOscRatio earlier, so that call
            // belongs after SHAPI_Initialize.
            OSCFREQ = 1.0 + (TCXO_Ofs - 32768) * 0.000000001;

            Array.Copy(SANData, base1, LowBandPreamp, 0, 75 * 2);
            base1 += 150;
            Array.Copy(SANData, base1, HighBandPreamp, 0, 426);
            base1 += 426;
            return 0;
        }
        private static double GetFSCorrection(int pos, int count)
        {
            // Turns output index pos of a count-point fast sweep step into a signed bin, in the
            // layout TallySmallFFTPower uses, then into Hz at −243055.6 / count per bin, the width
            // of a bin of the 2·count point FFT over 486111.1 Hz with the sign reversed. Count 8
            // and pos 6 give bin −2, 60763.9 Hz and correction index (119000 + 60763.9) / 5000 =
            // 35, clamped to 0 to 50; the IF correction is then scaled by the decimator flatness
            // at that offset.
            double freq = pos;
            if (pos >= count / 2)
                freq -= count;
            freq *= -243055.6 / count;

            int freqint = (int)((119000 + freq) / 5000);
            if (freqint < 0)
                freqint = 0;
            if (freqint > 50)
                freqint = 50;
            double res = IFCorrections10_7[freqint];
            res *= GetDecimatorFlatness(freq);
            return res;
        }
        private static void PreampOnOff(int val)
        {
            // The value is cached before sending, so CalcIFClip applies the preamp gain from the
            // next level conversion on.
            lastPreamp = val;
            outbuf[0] = 77;
            outbuf[1] = (byte)val;
            SendSLIP(2);
        }
        /// <summary>
        /// Gets the temperature inside the DSA
        /// </summary>
        public static double SHAPI_GetTemperature()
        {
            // Reads two bytes; the low five bits of the first and all of the second form a 13 bit
            // two's complement count in sixteenths. Shifting left 3 moves its sign bit to the top
            // of the short, and dividing by 128 undoes the shift and scales: bytes 0x01, 0x90 give
            // 400 counts and 25.0, while 0x1F, 0xF0 give −1.0.
            outbuf[0] = 75; outbuf[1] = 0;
            SendSLIP(2, COMMAND_SERIAL_DATA, 2);
            GetSerialData(2);
            short tdata = (short)(inBuf[1] + (inBuf[0] & 0x1F) * 256);
            tdata <<= 3;
            return tdata / 128.0;
        }

        //========================================== Math Functions
        private static void FFT(int n, bool inverse, double[] gRe, double[] gIm, double[] GRe, double[] GIm)
        {
            // Radix-2 transform of n points, n a power of two: lgN counts the stages, the inputs
            // are copied into GRe and GIm in bit-reversed order (for n = 8: 0, 4, 2, 6, 1, 5, 3,
            // 7), and gRe and gIm are left unchanged.
            int lgN = 0;
            int pow2 = 1;
            while (pow2 < n)
            {
                pow2 *= 2;
                lgN++;
            }
            // The last index is its own bit reversal, so it is copied here and the loop stops at n
            // − 2.
            GRe[n - 1] = gRe[n - 1];
            GIm[n - 1] = gIm[n - 1];

            int i = 0;
            int k, j;
            for (k = 0; k < n - 1; k++)
            {
                GRe[k] = gRe[i];
                GIm[k] = gIm[i];
                j = n / 2;
                while (j <= i)
                {
                    i -= j;
                    j /= 2;
                }
                i += j;
            }
            // The twiddle step starts at e^(jπ) = −1 for the two-point stage; after each stage c1
            // and c2 are halved in angle with the half-angle formulas, giving the cosine and sine
            // of π / l1 for the next, with the sine negated for the forward transform.
            double c1 = -1.0; //Set up our first multiplier
            double c2 = 0.0; // with both a real and imaginary part.

            // FFT Stages
            int l1 = 1, l2 = 1;
            for (int l = 0; l < lgN; l++)
            {
                l1 = l2;
                l2 *= 2;
                double ur = 1.0; //U-Real
                double ui = 0.0; //U-Imaginary

                for (i = 0; i < l1; i++) //For each H.
                {
                    int j2 = i;
                    while (j2 < n) //Do the butterflies
                    {
                        // Butterfly in place: the lower element times the twiddle u is subtracted
                        // from and added to the upper one.
                        int jp = j2 + l1;

                        double t1 = ur * GRe[jp] - ui * GIm[jp];
                        double t2 = ur * GIm[jp] + ui * GRe[jp];

                        GRe[jp] = GRe[j2] - t1;
                        GIm[jp] = GIm[j2] - t2;
                        GRe[j2] += t1;
                        GIm[j2] += t2;
                        j2 += l2;
                    }
                    double c = ur * c1 - ui * c2;//And multiply exp(-j2PI/N)
                    ui = ur * c2 + ui * c1;
                    ur = c;
                }
                c2 = Math.Sqrt((1.0 - c1) / 2.0);
                if (inverse == false)
                    c2 = -c2;
                c1 = Math.Sqrt((1.0 + c1) / 2.0);
            }
            // The forward transform divides every bin by n, so a constant input of 1 yields 1 in
            // bin 0; the inverse is left unscaled.
            if (inverse == false) //If it's an inverse FFT we are done
            {
                for (k = 0; k < n; k++)
                {
                    GRe[k] /= n;
                    GIm[k] /= n;
                }
            }
        }
        private static void WindowData(int n, double[] gRe, double[] gIm, double[] dWindow)
        {
            // Multiplies the first n samples in place; all three arrays must be at least n long.
            for (int i = 0; i < n; i++)
            {
                gRe[i] *= dWindow[i];
                gIm[i] *= dWindow[i];
            }
        }

        /// <summary>
        /// Call this function if you are doing any kind of amplitude related calculations.
        /// This computes the window and normalizes its gain.
        /// </summary>
        /// <param name="windowType">0: Blackmann 1:minimum 4 term B-H</param>
        /// <param name="n">Window Size</param>
        /// <param name="dWindow">Window data</param>
        private static void BuildWindow(int windowType, int n, double[] dWindow)
        {
            int i;
            double PI = 3.14159265359;
            double tpower = 0.0;
            double gain;
            // Case 0 is a five term cosine sum and case 1 a four term one; any other windowType
            // leaves the old contents of dWindow and only rescales them.
            switch (windowType)
            {
                case 0:
                    for (i = 0; i < n; i++)
                    {
                        dWindow[i] =
                            1.0
                            - 1.93 * Math.Cos(2 * PI * i / (n - 1))
                            + 1.29 * Math.Cos(4 * PI * i / (n - 1))
                            - 0.388 * Math.Cos(6 * PI * i / (n - 1))
                            + 0.032 * Math.Cos(8 * PI * i / (n - 1));
                    }
                    break;
                case 1:
                    for (i = 0; i < n; i++)
                    {
                        dWindow[i] =
                            0.355768
                            - 0.487396 * Math.Cos(2 * PI * i / (n - 1))
                            + 0.144232 * Math.Cos(4 * PI * i / (n - 1))
                            - 0.012604 * Math.Cos(6 * PI * i / (n - 1));
                    }
                    break;
            }
            // calculate the power and remove it
            for (i = 0; i < n; i++)
            {
                tpower += dWindow[i]; // assume really high gain for just power
            }
            // Scales the taps so they average 1, which keeps the bin amplitude of a bin-centred
            // tone the same as without a window.
            gain = n / tpower;
            for (i = 0; i < n; i++)
            {
                dWindow[i] *= gain;
            }
        }

        /// <summary>
        /// Takes bin peak power, peak +- bin
        /// </summary>
        /// <param name="k"></param>
        /// <param name="width"></param>
        /// <param name="gRe"></param>
        /// <param name="gIm"></param>
        /// <returns></returns>
        private static double GetPower(int k, int width, double[] gRe, double[] gIm)
        {
            double pwr = 0;
            // Width 3 adds bins k − 1 and k + 1, so k must lie between 1 and n − 2; ProcessNBChunk
            // passes width 1 and gets a single bin's power.
            if (width == 3)
            {
                pwr = gRe[k] * gRe[k] + gIm[k] * gIm[k]; //get the power
                pwr += (gRe[k - 1] * gRe[k - 1] + gIm[k - 1] * gIm[k - 1]); //k-1
                pwr += (gRe[k + 1] * gRe[k + 1] + gIm[k + 1] * gIm[k + 1]); //k+1
            }
            else
            {
                pwr = gRe[k] * gRe[k] + gIm[k] * gIm[k]; //get the power
            }
            return pwr;
        }

        private static void FreqOffsetTheData(int bufsize, double dPhaseStep, double[] dReIn, double[] dImIn, double[] dReOut, double[] dImOut)
        {
            // Multiplies each sample by e^(−j·phase) with the phase rising by dPhaseStep per
            // sample, which moves the spectrum down by dPhaseStep / 2π cycles per sample; a step
            // of 2π·1000 / 486111.1 moves a tone at +1 kHz to 0 Hz at that sample rate. Results go
            // to separate arrays, so the inputs stay intact.
            double dPhase = 0;
            double reTemp;
            int k;
            for (k = 0; k < bufsize; k++)
            {
                reTemp = dReIn[k] * Math.Cos(dPhase) + dImIn[k] * Math.Sin(dPhase);
                dImOut[k] = dImIn[k] * Math.Cos(dPhase) - dReIn[k] * Math.Sin(dPhase);
                dReOut[k] = reTemp;
                dPhase += dPhaseStep;
            }
        }
        private static double TallyRawPower(int[] pI, int[] pQ, int offset, double scalefactor)
        {
            double mypower = 0;
            for (int i = offset; i < offset + 256; i++)
            {
                mypower += pI[i] * pI[i];
                mypower += pQ[i] * pQ[i];
            }
            mypower *= scalefactor * scalefactor / 256.0;
            return mypower;
        }
        private static void TallySmallFFTPower(int[] pI, int[] pQ, int offset, int pwrpersamp, double scalefactor, double[] pPwrArray)
        {
            double[] window = new double[pwrpersamp * 2];
            double[] dRe = new double[pwrpersamp * 2];
            double[] dIm = new double[pwrpersamp * 2];
            double[] dGRe = new double[pwrpersamp * 2];
            double[] dGIm = new double[pwrpersamp * 2];
            // FFT of 2 times pwrpersamp samples keeps the first quarter and the last quarter of
            // bins, the centre of the spectrum. Only the 256 settled samples of a step are used;
            // a larger FFT is zero padded, with the samples scaled to keep a tone's power.
            int FFTsize = pwrpersamp * 2;
            int s = pwrpersamp / 2;
            int n = Math.Min(FFTsize, 256);
            int i;
            for (i = 0; i < n; i++)
            {
                // For pwrpersamp 1024 the FFT has 2048 points but only 256 samples, so each is
                // multiplied by 8; the rest of dRe and dIm stays zero from allocation.
                dRe[i] = pI[i + offset] * scalefactor * FFTsize / n;
                dIm[i] = pQ[i + offset] * scalefactor * FFTsize / n;
            }
            // The window covers only the n real samples, leaving the padding untouched.
            BuildWindow(0, n, window);
            WindowData(n, dRe, dIm, window);
            FFT(FFTsize, false, dRe, dIm, dGRe, dGIm);

            // pPwrArray takes the first s bins, the lowest positive frequencies, then for indices
            // s to pwrpersamp − 1 the bins from FFTsize − s up, the highest negative ones: for
            // pwrpersamp 8 the FFT has 16 points, s is 4, entries 0 to 3 come from bins 0 to 3 and
            // entries 4 to 7 from bins 12 to 15.
            for (i = 0; i < s; i++)
            {
                pPwrArray[i] = dGRe[i] * dGRe[i] + dGIm[i] * dGIm[i];
            }
            for (i = s; i < pwrpersamp; i++)
            {
                pPwrArray[i] = dGRe[i + pwrpersamp] * dGRe[i + pwrpersamp] + dGIm[i + pwrpersamp] * dGIm[i + pwrpersamp];
            }
        }

        //=========================================== Raw Data Processing Functions for Zero Span and IQ streaming
        /// <summary>
        /// Bounds from 1KHz to 400KHz
        /// </summary>
        /// <param name="freq"></param>
        /// <returns></returns>
        private static double GetDecimatorFlatness(double freq)
        {
            // filterloss is the offset in table steps of 486111.1 / 40 / lastDecimation Hz, about
            // 12153 Hz at decimation 1, and the sign of freq is ignored. At 30 kHz and decimation
            // 2 it is 4.94, blending entries 4 and 5 to 0.094 dB, which returns 10^(−0.0094),
            // about 0.979.
            double filterloss = Math.Abs(freq * lastDecimation * 40 / 486111.1);
            int lossint;
            int loss2int;
            double flatness;

            // The index is capped at 10 so loss2int stays at most 11 inside the table.
            lossint = (int)Math.Floor(filterloss);
            if (lossint > 10)
                lossint = 10;
            loss2int = lossint + 1;

            flatness = (loss2int - filterloss) * decimatorFlatness[lossint] + (filterloss - lossint) * decimatorFlatness[loss2int];

            // Table values are dB; the result is the power factor 10^(−dB/10), so negative entries
            // raise the power.
            flatness = Math.Pow(10, -0.1 * flatness);

            return flatness;
        }
        /// <summary>
        /// Twelve dB points for filterloss 0 to 11.
        /// </summary>
        private static double[] decimatorFlatness = { -0.6, -0.6, -0.5, -0.3, 0.0, 0.10, 0.15, 0.20, 0.0,
                -0.3, -0.6, -0.9};

        private static double CalcRBW(int decimation, int FFTSize)
        {
            // Decimation 1 and FFTSize 512 give 3200.
            return 1638400.0 / decimation / FFTSize;
        }

        /// <summary>
        /// Convert Power Log to dBm RFFREQUENCY is absolute RF frequency
        /// </summary>
        private static double TodBm(double pIn, double ctrfreq)
        {

            // Zero power returns −301 instead of taking the log of zero; otherwise a power of 1
            // reads as the CalcIFClip level itself.
            if (pIn == 0)
                return -301;

            return CalcIFClip(ctrfreq) + 10.0 * Math.Log10(pIn);


        }


        private static double ADCCLK()
        {
            // Any nonzero lastClock, including the −1 before the first clock switch, picks 468750
            // Hz and 0 picks 486111.1 Hz, each scaled by OSCFREQ.
            if (lastClock != 0)
            {
                return 468750.0 * OSCFREQ;
            }
            return 486111.111111111 * OSCFREQ;
        }
        private static double NATSPAN()
        {
            // The complex sample rate after decimation, used as the span of one FFT: 486111.1 / 4
            // = 121527.8 Hz at decimation 4 on clock 0.
            if (lastClock != 0)
                return (468750.0 / lastDecimation) * OSCFREQ;
            return (486111.111111111 / lastDecimation) * OSCFREQ;
        }
        private static double IF_FREQ()
        {
            // With IF 1 selected the IF is six times the ADC clock, which already carries OSCFREQ.
            if (lastIFSelected != 0)
                return ADCCLK() * 6;
            // With IF 1 the value above is 2812500 Hz on the 468750 Hz clock and 2916666.7 Hz on
            // the other; with IF 0 it is one of the two fixed values here, also scaled by OSCFREQ.
            if (lastClock != 0)
                return 10687500.0 * OSCFREQ;
            return 10694444.4444 * OSCFREQ;
        }

        private static double TargetCenterFreq(double start, double sampleSize, int samplesPerLoop, int index)
        {
            // Centre of block index when each block holds samplesPerLoop bins of sampleSize: start
            // 100 MHz, 949.44 Hz bins and 212 per block give 100100640.6 Hz for block 0 and
            // 201281.3 Hz more for each later block.
            int totalsamples = samplesPerLoop * index + samplesPerLoop / 2;
            return start + totalsamples * sampleSize;
        }

        /// <summary>
        /// this is only used for the FFT size optimization code. Could probably be done shorter.
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        private static bool isPrime(int num)
        {
            int i;
            // Trial division up to the square root, with 0.001 added so rounding in Sqrt cannot
            // lose an exact root; 0 to 3 return true without a division, and SetBestFracStep only
            // passes 2 and up.
            int j = (int)Math.Floor(Math.Sqrt(num) + .001);
            for (i = 2; i <= j; i++)
            {
                if (num % i == 0)
                    return false;
            }
            return true;
        }
        //======================================== Extremely Advanced
        // Call SetLOHB, SetLOLB directly.

        //================================================ API Function Wrappers

        /// <summary>
        /// Sets the preamp. It is automatically setup in all the calls to Configure
        /// </summary>
        /// <param name="val"></param>
        public static void SHAPI_SetPreamp(int val)
        {
            PreampOnOff(val);
        }
        public static void SHAPI_CyclePowerOnExit()
        {
            // Closes the pipe after its exit command; Initialize has to run again before any other
            // call.
            CyclePortsExit();
        }

        /// <summary>
        /// Returns the RBW. FFTSize can be found in the state of device structure
        /// </summary>
        /// <param name="FFTSize"></param>
        /// <param name="decimation"></param>
        public static double SHAPI_GetRBW(int FFTSize, int decimation)
        {
            return CalcRBW(decimation, FFTSize);
        }


        /// <summary>
        /// Sets the ratio of the oscillator frequency to the nomial frequency. This is used to counteract
		/// any error between the device frequency and the received signal frequency
        /// </summary>
        /// <param name="ratio">Ratio in the form 1.0+error where error is 5 ppm 5E-6 typical</param>
        public static void SHAPI_SetOscRatio(double ratio)
        {
            // ReadCalTable replaces this value, so it only lasts when set after SHAPI_Initialize;
            // sweeps and IQ calls multiply requested frequencies by it.
            OSCFREQ = ratio;
        }
        /// <summary>
        /// Puts the SA44B in a KNOWN, KNOWABLE state: Call this function first.
        /// </summary>
        /// <returns>Always 0 (but that might change.</returns>
        public static int SHAPI_Initialize()
        {
            // The pipe and device must be open before the flash reads, and the tables must be
            // loaded before any level is reported through CalcIFClip.
            Initialize();
            ReadCalTable();
            return 0;
        }
        /// <summary>
        /// Selects the External 10MHz irrespective of whether it exists.
        /// </summary>
        /// <returns>0 if it exists, </returns>
        public static int SHAPI_SelectExt10MHz()
        {
            // GetExtRef returns 0 when the lock status is 0, which becomes ERROR_NO_EXT_REF (201);
            // any other result maps to 0.
            int iRetVal = GetExtRef();
            if (iRetVal == 0)
                return ERROR_NO_EXT_REF;
            else
                return 0;
        }

        /// <summary>
        /// Use this function if the ADC clock doesn't change, useful for streaming to avoid
        /// repeated attempts for the PLL to switch modes and lose lock.
        /// </summary>
        /// <param name="attenVal">0 to 25 dB</param>
        /// <param name="mixerBand">0 for <1500MHz, 1 for >1500MHz</param>
        /// <param name="sensitivity">0 for low</param>
        /// <param name="decimation">1 to 16</param>
        /// <param name="useIF2_9">0 if 10.7, 1 if 2.1MHz </param>
        /// <param name="ADCclock">0 if 61.035KHz and 1 if 68.56KHz</param>
        /// <returns>0 if all is well. Enums if it isn't</returns>
        public static int SHAPI_Configure(double attenVal, int mixerBand, int sensitivity, int decimation, int useIF2_9, int ADCclock)
        {
            // Ranges and the loaded flag are checked before any command, so a rejected call
            // changes nothing. Attenuation, band and sensitivity are then sent every time, while
            // SetDecimation and SelectIFFreq skip repeats and the clock switches only when
            // ADCclock differs.
            if (decimation < 1)
                return ERROR_OUT_OF_RANGE;
            if (decimation > 16)
                return ERROR_OUT_OF_RANGE;
            if (ADCclock > 1)
                return ERROR_OUT_OF_RANGE;
            if (ADCclock < 0)
                return ERROR_OUT_OF_RANGE;
            if (FTDeviceOK == false)
                return ERROR_DEVICE_NOT_LOADED;
            SetAtten(attenVal);
            SelectIFFreq((byte)useIF2_9);
            SetBand(mixerBand);
            if (sensitivity == 0)
                SetLowSensitivity();
            else if (sensitivity  == 1)
                SetMidSensitivity();
            else
                SetHighSensitivity();

            SetDecimation(decimation );
            // A clock change costs 250 ms plus a recalibration of at least 780 ms.
            if (ADCclock != lastClock)
                SwitchClockTo(ADCclock);
            return 0;
        }
        public static int SHAPI_ConfigureFast(double attenVal, int mixerBand, int sensitivity, int decimation, int useIF2_9, int ADCclock)
        {
            // Rounded to 5 dB steps as SetAtten does; lastAtten holds dB, so it is compared with
            // the steps times 5.
            int iatten = (int)Math.Floor(attenVal * 0.2 + 0.5);
            // Same checks as SHAPI_Configure, but each setting is compared with its cache first,
            // so a repeat call with the same arguments sends no commands.
            if (decimation < 1)
                return ERROR_OUT_OF_RANGE;
            if (decimation > 16)
                return ERROR_OUT_OF_RANGE;
            if (ADCclock > 1)
                return ERROR_OUT_OF_RANGE;
            if (ADCclock < 0)
                return ERROR_OUT_OF_RANGE;
            if (FTDeviceOK == false)
                return ERROR_DEVICE_NOT_LOADED;
            if (lastAtten != iatten * 5)
                SetAtten(attenVal);
            if (lastIFSelected != useIF2_9)
                SelectIFFreq((byte)useIF2_9);
            if (lastBand != mixerBand)
                SetBand(mixerBand);
            if (lastSensitivity != sensitivity)
            {
                if (sensitivity == 0)
                    SetLowSensitivity();
                else if (sensitivity == 1)
                    SetMidSensitivity();
                else
                    SetHighSensitivity();
            }

            if (decimation != lastDecimation)
                SetDecimation(decimation );
            if (ADCclock != lastClock)
                SwitchClockTo(ADCclock);
            return 0;
        }

        /// <summary>
        /// This is just a convience function for generating arrays in C#. 
        /// Get the count before generating array. Don't use this for big stuff, it will be slow like 2 seconds
        /// per sweep just for this
        /// </summary>
        /// <param name="startFreq">Start Frequency</param>
        /// <param name="stopFreq">Stop Frequency</param>
        /// <param name="FFTSize">FFT Size someplace between 64 & 2048, 512 is good here</param>
        /// <returns>Number of points</returns>
        public static int SHAPI_GetSlowSweepCount(double startFreq, double stopFreq, int FFTSize)
        {
            // Mirrors the arithmetic of SHAPI_GetSlowSweep: 100 to 101 MHz at decimation 1,
            // FFTSize 512, OSCFREQ 1 and clock 0 give 5 steps of 200000 Hz and bins of 949.44 Hz,
            // so 210.65 rounds up to 211 and then to the even 212, 1060 points; on the 468750 Hz
            // clock the bins are 915.53 Hz and the count is 5 × 220 = 1100.
            startFreq *= OSCFREQ;
            stopFreq *= OSCFREQ;
            int steps = (int)(Math.Ceiling((stopFreq - startFreq) * lastDecimation / 201000.0));
            double nativebw = ADCCLK() / FFTSize / lastDecimation;
            double span = (stopFreq - startFreq) / steps;
            int minimum = (int)Math.Ceiling(span / nativebw);
            if (minimum % 2 == 1)
                minimum += 1;
            return steps * minimum;
        }
        /// <summary>
        /// Does a traditional slow sweep where it picks the most accurate bin to return as opposed to overlapping
        /// two bins together. Best for most applications
        /// </summary>
        /// <param name="dBArray">Array to hold your data</param>
        /// <param name="startFreq">Start Frequency</param>
        /// <param name="stopFreq">Stop Frequency</param>
        /// <param name="returnCount">How many did it return.</param>
        /// <param name="FFTSize">FFT Size</param>
        /// <param name="avgCount">Number of FFTs to average together</param>
        /// <param name="imageHandling">0 - eliminate both IM images 1 no attempt to get rid of them, 2 - return the secondary sweep only</param>
        /// <returns>0 for good, something else for bad</returns>
        public static int SHAPI_GetSlowSweep(double[] dBArray, double startFreq, double stopFreq, ref int returnCount, int FFTSize, int avgCount, int imageHandling)
        {
            // Each step tunes to one chunk centre and writes minimum points from i · minimum, so
            // dBArray must hold SHAPI_GetSlowSweepCount points for the same arguments and
            // settings. A failing chunk returns its error at once, leaving later points unwritten
            // and returnCount unchanged.
            startFreq *= OSCFREQ;
            stopFreq *= OSCFREQ;

            if (FTDeviceOK == false)
                return ERROR_DEVICE_NOT_LOADED;

            int i;
            int steps = (int)(Math.Ceiling((stopFreq - startFreq) * lastDecimation / 201000.0));
            double nativebw = ADCCLK() / FFTSize / lastDecimation;
            double span = (stopFreq - startFreq) / steps;
            int minimum = (int)Math.Ceiling(span / nativebw);
            if (minimum % 2 == 1)
                minimum += 1;
            // The span is widened to a whole number of bins so consecutive chunks meet exactly.
            span = nativebw * minimum;

            dWindow = new double[FFTSize];
            // Built once per sweep and shared by every chunk through dWindow.
            BuildWindow(0, FFTSize, dWindow);
            for (i = 0; i < steps; i++)
            {
                int ret = ProcessNBChunk(TargetCenterFreq(startFreq, nativebw, minimum, i),
                    span, minimum, FFTSize, avgCount, imageHandling, dBArray, i * minimum);
                if (ret != 0)
                    return ret;
            }
            returnCount = steps * minimum;
            return 0;
        }

        /// <summary>
        /// General Full Spectrum Processor & Optimizer
        /// </summary>
        /// <param name="ctrfreq"></param>
        /// <param name="span"></param>
        /// <param name="samplesPerLoop"></param>
        /// <param name="FFTSize"></param>
        /// <param name="avgCount"></param>
        /// <param name="imageHandling"></param>
        /// <param name="ampArray"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        private static int ProcessNBChunk(double ctrfreq, double span, int samplesPerLoop, int FFTSize, int avgCount, int imageHandling, double[] ampArray, int offset)
        {
            // One slow sweep chunk: tune the primary LO, read FFTSize · avgCount samples, scale
            // them to ±1, shift out the LO offset, add up the power of avgCount windowed FFTs, and
            // correct each bin for IF response and decimator rolloff. With imageHandling 0 or 2
            // the same is done at the secondary LO; the readings are combined, averaged and
            // written to ampArray in dBm from offset on. dGRe and dGIm serve first as scaled input
            // and then as FFT output.
            double scalefactor = 1.0 / 32768.0;
            int i;
            int ii = FFTSize * avgCount;
            int[] iBigI = new int[ii];
            int[] iBigQ = new int[ii];
            double[] dRe1 = new double[ii];
            double[] dIm1 = new double[ii];
            double[] dGRe = new double[ii];
            double[] dGIm = new double[ii];
            double[] yarrayPRI = new double[FFTSize];
            double[] yarraySEC = new double[FFTSize];

            int mixLowSel = 0;
            // mixLowSel negates the phase steps and reverses the bins below; it is set for the
            // 468750 Hz clock with IF 0.
            if ((lastClock != 0) && (lastIFSelected == 0))
                mixLowSel = 1;

            SetBestFracStep(ctrfreq, span, 0);
            int ret = GetSomeData(iBigI, iBigQ, (uint)ii);
            if (ret != 0)
                return ret;
            for (i = 0; i < ii; i++)
            {
                dGRe[i] = iBigI[i] * scalefactor;
                dGIm[i] = iBigQ[i] * scalefactor;
            }
            // Radians per sample for the primary offset: 1000 Hz at NATSPAN 486111.1 gives about
            // 0.01293.
            double phaseStep1 = 6.283185307 * pri_LOOffset / NATSPAN();
            if (mixLowSel != 0) phaseStep1 = -phaseStep1;

            FreqOffsetTheData(ii, phaseStep1, dGRe, dGIm, dRe1, dIm1);

            int FFTcount = avgCount;
            for (i = 0; i < FFTSize; i++)
            {
                yarrayPRI[i] = 0;
            }
            int c;
            double[] dRe = new double[FFTSize];
            double[] dIm = new double[FFTSize];
            for (c = 0; c < FFTcount; c++)
            {
                // Block c of the capture, samples FFTSize·c onward, is windowed and transformed;
                // the powers add up here and are divided by avgCount further down.
                Array.Copy(dRe1, FFTSize * c, dRe, 0, FFTSize);
                Array.Copy(dIm1, FFTSize * c, dIm, 0, FFTSize);
                WindowData(FFTSize, dRe, dIm, dWindow);

                FFT(FFTSize, false, dRe, dIm, dGRe, dGIm);
                for (i = 0; i < FFTSize; i++)
                {
                    yarrayPRI[i] += GetPower(i, 1, dGRe, dGIm); //Do PRI first
                }
            }
            if (mixLowSel != 0)
            {
                double tswap;
                // Swapping bin i with FFTSize − i for 1 ≤ i < FFTSize / 2 reverses the frequency
                // axis while bins 0 and FFTSize / 2 stay put.
                for (i = 1; i < FFTSize / 2; i++)
                {
                    tswap = yarrayPRI[i];
                    yarrayPRI[i] = yarrayPRI[FFTSize - i];
                    yarrayPRI[FFTSize - i] = tswap;
                }
            }

            for (i = 0; i < FFTSize; i++)
            {
                double ffreq = i;
                if (i >= FFTSize / 2)
                    ffreq -= FFTSize;
                // rawfreq is the IF frequency of bin i; freqint picks the 5 kHz correction point
                // from 10575000 Hz up, clamped to 0 to 50, and the decimator factor is taken at
                // the bin's baseband offset, rawfreq − IF_FREQ(). With IF 0 on clock 0, rawfreq
                // 10694444 Hz gives index 23.
                double rawfreq = IF_FREQ() - pri_LOOffset - ffreq * NATSPAN() / (FFTSize);
                int freqint = (int)((rawfreq - 10575000.0) / 5000.0);
                if (freqint < 0)
                    freqint = 0;
                if (freqint > 50)
                    freqint = 50;
                if (lastIFSelected == 0)
                    yarrayPRI[i] = yarrayPRI[i] * IFCorrections10_7[freqint] * GetDecimatorFlatness(rawfreq - IF_FREQ());
                else
                    yarrayPRI[i] = yarrayPRI[i] * IFCorrections2_9[freqint] * GetDecimatorFlatness(rawfreq - IF_FREQ());
            }
            if (imageHandling == 0 || imageHandling == 2)
            {
                // The secondary LO is programmed and given 5 ms before the second capture
                // overwrites iBigI and iBigQ.
                SetBestSecFracStep();
                System.Threading.Thread.Sleep(5);
                ret = GetSomeData(iBigI, iBigQ, (uint)ii);
                if (ret != 0)
                    return ret;
                for (i = 0; i < ii; i++)
                {
                    dGRe[i] = iBigI[i] * scalefactor;
                    dGIm[i] = iBigQ[i] * scalefactor;
                }

                phaseStep1 = 6.283185307 * sec_LOOffset / NATSPAN();
                if (mixLowSel != 0)
                    phaseStep1 = -phaseStep1;
                FreqOffsetTheData(ii, phaseStep1, dGRe, dGIm, dRe1, dIm1);

                for (i = 0; i < FFTSize; i++)
                {
                    yarraySEC[i] = 0;
                }
                for (c = 0; c < FFTcount; c++)
                {
                    Array.Copy(dRe1, FFTSize * c, dRe, 0, FFTSize);
                    Array.Copy(dIm1, FFTSize * c, dIm, 0, FFTSize);
                    WindowData(FFTSize, dRe, dIm, dWindow);
                    FFT(FFTSize, false, dRe, dIm, dGRe, dGIm);
                    for (i = 0; i < FFTSize; i++)
                    {
                        yarraySEC[i] += GetPower(i, 1, dGRe, dGIm); //Do SEC fft
                    }
                }

                // The secondary sweep mirrors in the opposite condition from the primary where
                // it mixes on the other side; in image reject mode 1 it mixes on the same side.
                if ((mixLowSel == 0) == (imageRejectMode == 0))
                {
                    double tswap;
                    for (i = 1; i < FFTSize / 2; i++)
                    {
                        tswap = yarraySEC[i];
                        yarraySEC[i] = yarraySEC[FFTSize - i];
                        yarraySEC[FFTSize - i] = tswap;
                    }
                }
                for (i = 0; i < FFTSize; i++)
                {
                    double ffreq = i;
                    if (i >= FFTSize / 2)
                        ffreq -= FFTSize;
                    double rawfreq = IF_FREQ() - pri_LOOffset - ffreq * NATSPAN() / (FFTSize);
                    int freqint = (int)((rawfreq - 10575000.0) / 5000.0);
                    if (freqint < 0)
                        freqint = 0;
                    if (freqint > 50)
                        freqint = 50;
                    if (lastIFSelected == 0)
                        yarraySEC[i] = yarraySEC[i] * IFCorrections10_7[freqint] * GetDecimatorFlatness(rawfreq - IF_FREQ());
                    else
                        yarraySEC[i] = yarraySEC[i] * IFCorrections2_9[freqint] * GetDecimatorFlatness(rawfreq - IF_FREQ());
                }
            }
            if (imageHandling == 0)
            {
                // Keeps the lower reading per bin, so a response that shows up in only one of the
                // two tunings is dropped.
                for (i = 0; i < FFTSize; i++)
                {
                    if (yarrayPRI[i] > yarraySEC[i])
                        yarrayPRI[i] = yarraySEC[i];
                }
            }
            else if (imageHandling == 2)
            {
                // imageHandling 2 reports the secondary reading alone.
                for (i = 0; i < FFTSize; i++)
                {
                    yarrayPRI[i] = yarraySEC[i];
                }
            }
            // Turns the summed powers into an average over the FFT count.
            double invFFTcount = 1.0 / FFTcount;
            for (i = 0; i < FFTSize; i++)
            {
                yarrayPRI[i] *= invFFTcount;
            }

            for (i = 0; i < samplesPerLoop; i++)
            {
                // Output point i takes bin i − samplesPerLoop / 2, wrapped: with 212 points and
                // FFTSize 512, point 0 reads bin 406, point 106 bin 0 and point 211 bin 105, so
                // the output runs from low to high frequency around the centre.
                int yy = i - samplesPerLoop / 2;
                if (yy < 0)
                    yy += FFTSize;
                ampArray[i + offset] = TodBm(yarrayPRI[yy], ctrfreq);
            }
            return 0;
        }
        private static void SetBestFracStep(double ctrfreq, double span, int mixLowSel)
        {
            double numerator, numerator2, secintfreq;
            double extrapowof2 = 0.0, secextrapowof2 = 0.0;
            int divisor;
            double minimumOffset = 500000;
            // Finds the primary and secondary LO settings for a chunk centred on ctrfreq. Both
            // targets are ctrfreq plus IF_FREQ, except that from 20 MHz up the secondary uses
            // ctrfreq minus IF_FREQ; each is doubled until it reaches 2.2 GHz, counting doublings
            // as the divider. The part above whole 10 MHz units is approximated by numerator /
            // prime divisor, and the leftover mismatch becomes the LOOffset that ProcessNBChunk
            // removes. Only the primary LO is programmed here.
            double freq1 = ctrfreq + IF_FREQ();
            if (ctrfreq < 20000000)
            {
                imageRejectMode = 1;
            }
            else
            {
                imageRejectMode = 0;
            }
            double freq2 = ctrfreq - IF_FREQ();
            if (imageRejectMode == 1)
            {
                freq2 = ctrfreq + IF_FREQ();
            }

            pri_div = 0;
            while (freq1 < 2200000000.0)
            {
                freq1 *= 2;
                extrapowof2 *= 2;
                pri_div += 1;
            }
            sec_div = 0;
            while (freq2 < 2200000000.0)
            {
                freq2 *= 2;
                secextrapowof2 *= 2;
                sec_div += 1;
            }

            // Example: ctrfreq 100 MHz with IF 10694444.4 Hz gives freq1 110694444.4 Hz, doubled
            // five times to 3542222222 Hz, so pri_div is 5, pri_intfreq 354 and df2 2222222.2 Hz.
            pri_intfreq = (int)Math.Floor(freq1 / 10000000.0);
            double df2 =
             (freq1 - pri_intfreq * 10000000.0);
            double offset = -1;
            // The search stops at the first prime above 90 once the best miss is under 2^div ·
            // (span · 0.05 + 5000), which for span 1000 and div 5 is 161600 Hz; otherwise it runs
            // through every prime up to 900.
            double minOffset2 = Math.Pow(2, pri_div) * (span * .05 + 5000);
            for (divisor = 2; divisor <= 900; divisor++)
            {
                if (isPrime(divisor))
                {
                    // Each prime divisor tries the fraction just above and just below df2 and
                    // keeps a smaller miss; in the example divisor 5 gives 1/5, 222222 Hz below,
                    // and 13 then gives 3/13, 85470 Hz above, which replaces it.
                    numerator = Math.Floor(df2 * divisor * 0.0000001);
                    numerator2 = numerator + 1.0;
                    offset = numerator2 / divisor * 10000000.0 - df2;
                    if (offset < minimumOffset)
                    {
                        minimumOffset = offset;
                        pri_frac_numerator = (int)numerator2;
                        pri_frac_denominator = divisor;
                    }
                    offset = df2 - numerator / divisor * 10000000.0;
                    if (offset < minimumOffset)
                    {
                        minimumOffset = offset;
                        pri_frac_numerator = (int)numerator;
                        pri_frac_denominator = divisor;
                    }
                    if ((divisor > 90) && (minimumOffset < minOffset2))
                    {
                        break;
                    }
                }
            }
            secintfreq = Math.Floor(freq2 / 10000000.0);
            df2 = freq2 -
                secintfreq * 10000000.00;
            minimumOffset = 500000;
            minOffset2 = Math.Pow(2, sec_div) * (span * .05 + 5000);
            for (divisor = 2; divisor <= 900; divisor++)
            {
                // The secondary search skips the primary denominator and looks for a miss near
                // half of minOffset2 instead of the smallest one, so its LO sits a set distance
                // from the wanted frequency.
                if (divisor == pri_frac_denominator)
                    continue;
                if (isPrime(divisor))
                {
                    numerator = Math.Floor(df2 * divisor * 0.0000001);
                    numerator2 = numerator + 1.0;
                    offset = Math.Abs(numerator2 / divisor * 10000000.0 - df2 - minOffset2 * .5);

                    if (offset < minimumOffset)
                    {
                        minimumOffset = offset;
                        sec_frac_numerator = (int)numerator2;
                        sec_frac_denominator = divisor;
                    }
                    offset = Math.Abs(df2 - numerator / divisor * 10000000.0 - minOffset2 * .5);

                    if (offset < minimumOffset)
                    {
                        minimumOffset = offset;
                        sec_frac_numerator = (int)numerator;
                        sec_frac_denominator = divisor;
                    }
                    if ((divisor > 90) && (minimumOffset < minOffset2))
                    {
                        break;
                    }
                }
            }
            pri_LOIdeal = (freq1 + extrapowof2) / Math.Pow(2, pri_div);
            sec_LOIdeal =
                (freq2 + secextrapowof2) /
                Math.Pow(2, sec_div);
            // The actual LO is (intfreq + numerator / denominator) · 10 MHz divided back by 2^div;
            // pri_LOOffset is ideal minus actual, while sec_LOOffset is actual minus ideal,
            // flipped in image reject mode 1.
            pri_LOActual = (pri_intfreq + (double)
                pri_frac_numerator / pri_frac_denominator) * 10000000;
            pri_LOActual /= Math.Pow(2, pri_div);
            pri_LOOffset = -pri_LOActual + pri_LOIdeal;
            sec_intfreq = (int)Math.Floor(freq2 * 0.0000001);
            sec_LOActual = (sec_intfreq + (double)
                sec_frac_numerator / sec_frac_denominator) * 10000000;
            sec_LOActual /= Math.Pow(2, sec_div);
            sec_LOOffset = sec_LOActual - sec_LOIdeal;
            if (imageRejectMode == 1)
            {
                sec_LOOffset = sec_LOIdeal - sec_LOActual;
            }
            if (mixLowSel != 0)
            {
                SetBestSecFracStep();
                return;
            }
            // The primary LO goes to whichever band the last SetBand chose.
            if (lastBand == 0)
            {
                SetLOLB(pri_intfreq, pri_frac_numerator,
                    pri_frac_denominator, pri_div);
                return;
            }
            SetLOHB(pri_intfreq, pri_frac_numerator,
                pri_frac_denominator, pri_div);
        }
        // So we can access after setting PRI
        private static void SetBestSecFracStep()
        {
            // Programs the secondary values from the last SetBestFracStep in the current band, so
            // it must follow that call for the same chunk.
            if (lastBand == 0)
            {
                SetLOLB(sec_intfreq, sec_frac_numerator,
                    sec_frac_denominator, sec_div);
                return;
            }
            SetLOHB(sec_intfreq, sec_frac_numerator,
                sec_frac_denominator, sec_div);
        }

        private static int ProcFSChunk(double[] pwrdata, int offset, int pdsize, int freq1, int freq2)
        {
            // Reads one fast sweep chunk of 200 kHz positions freq1 to freq2 with 512 samples
            // each; positions 100 to 110 make 11 steps and 22528 bytes. The raw buffers grow to
            // 512 samples per step when needed, the modulus word takes the denominator 100 layout
            // of the LO setters (131, 33), and command 78 carries freq1 and freq2 as 16 bit
            // little-endian values with a reply size of 2048 bytes per step.
            double scalefactor = 1.0 / 32768.0;

            double[] dFFT = new double[pdsize];
            int i, j;
            int finalcount = (freq2 - freq1 + 1);
            uint amt = (uint)(finalcount * 2048);
            if (pIQsmpcnt < finalcount)
            {
                pIQsmpcnt = finalcount;
                pIRawBig = new int[finalcount * 256 * 2];
                pQRawBig = new int[finalcount * 256 * 2];
            }
            outbuf[0] = 76; outbuf[1] = 8; outbuf[2] = 0;
            outbuf[3] = 131; outbuf[4] = 33;
            SendSLIP(5);

            outbuf[0] = 78; outbuf[1] = (byte)(freq1 % 256);
            outbuf[2] = (byte)(freq1 / 256);
            outbuf[3] = (byte)(freq2 % 256);
            outbuf[4] = (byte)(freq2 / 256);
            SendSLIP(5, COMMAND_WITH_DATA, amt);
            for (i = 0; i < finalcount; i++)
            {
                // A step that returns no bytes ends the chunk with ERROR_MISSING_DATA after a 10
                // ms pause.
                if (GetPartialData(pIRawBig, pQRawBig, (uint)(i * 512))==0)
                {
                    Sleep(10);
                    GetClearLeftoverData();
                    return ERROR_MISSING_DATA;
                }
            }
            // Each step's power comes from its last 256 samples: pdsize 1 gives one mean power per
            // step, larger sizes give pdsize FFT bins per step corrected by GetFSCorrection, all
            // written from offset on.
            if (pdsize == 1)
            {// just tally up the power we want
                for (i = 0; i < finalcount; i++)
                {
                    pwrdata[i + offset] = TallyRawPower(pIRawBig, pQRawBig, i * 512 + 256, scalefactor);
                }
            }
            else
            { // do an FFT let the primary sample have the highest 
                for (i = 0; i < finalcount; i++)
                {
                    TallySmallFFTPower(pIRawBig, pQRawBig, i * 512 + 256, pdsize, scalefactor, dFFT);
                    for (j = 0; j < (pdsize); j++)
                    {
                        pwrdata[i * pdsize + j + offset] = dFFT[j] * GetFSCorrection(j, (pdsize));
                    }
                }
            }

            int ret = GetClearLeftoverData();
            if (ret > 0)
                return ERROR_EXTRA_DATA;
            return 0;
        }
        private static int ProcFSChunkLOW(double[] pwrdata, int pdsize, int freq1, int freq2)
        {
            // Same capture as ProcFSChunk, but command 78 carries freq2 in bytes 1 and 2 and freq1
            // in bytes 3 and 4, the bins are always FFT based, and pwrdata is written from index
            // 0.
            double scalefactor = 1.0 / 32768.0;
            double[] dFFT = new double[pdsize];

            int i, j;
            int finalcount = (freq2 - freq1 + 1);
            if (pIQsmpcnt < finalcount)
            {
                pIRawBig = new int[finalcount * 256 * 2];
                pQRawBig = new int[finalcount * 256 * 2];
            }
            outbuf[0] = 76; outbuf[1] = 8; outbuf[2] = 0;
            outbuf[3] = 131; outbuf[4] = 33;
            SendSLIP(5);

            outbuf[0] = 78; outbuf[3] = (byte)(freq1 % 256);
            outbuf[4] = (byte)(freq1 / 256);
            outbuf[1] = (byte)(freq2 % 256);
            outbuf[2] = (byte)(freq2 / 256);
            SendSLIP(5, COMMAND_WITH_DATA, (uint)(finalcount * 2048));
            for (i = 0; i < finalcount; i++)
            {
                if (GetPartialData(pIRawBig, pQRawBig, (uint)(i * 512)) == 0)
                {
                    Sleep(10);
                    GetClearLeftoverData();
                    return ERROR_MISSING_DATA;
                }
            }
            for (i = 0; i < finalcount; i++)
            {
                TallySmallFFTPower(pIRawBig, pQRawBig, i * 512 + 256, pdsize, scalefactor, dFFT);
                for (j = 0; j < (pdsize); j++)
                {
                    pwrdata[i * pdsize + j] = dFFT[j] * GetFSCorrection(j, (pdsize));
                }
            }

            int ret = GetClearLeftoverData();
            if (ret > 0)
                return ERROR_EXTRA_DATA;
            return 0;
        }
        /// <summary>
        /// Gets the number of points in a fast sweep
        /// </summary>
        /// <param name="startFreq"></param>
        /// <param name="stopFreq"></param>
        /// <param name="FFTSize"></param>
        /// <returns></returns>
        public static int SHAPI_GetFastSweepCount(double startFreq, double stopFreq, int FFTSize)
        {
            int am;
            // Points per 200 kHz step are 1 for FFTSize 4 or less and FFTSize / 2 otherwise, as in
            // SHAPI_GetFastSweep; 100 to 110 MHz with FFTSize 64 gives 50 · 32 = 1600.
            if (FFTSize <= 4)
                am = 1;
            else
                am = FFTSize / 2;
            return (int)(Math.Ceiling((stopFreq - startFreq) / 200000.0 * am));
        }
        /// <summary>
        /// Cycles the port, this is done at 9600 as well as the 5Mbps speed.
        /// </summary>
        /// <returns></returns>
        public static int SHAPI_CyclePort()
        {
            // Sends the raw cycle command and waits 2.5 s.
            return CycleThePorts();
        }
        /// <summary>
        /// This allows you to set whether you want to spend more time removing the image.
        /// Values are 1 for Leave 1st image, 0 for kill both, 2 for kill none(mostly for debug since it is a dual sweep under the hood)
        /// FFTSize needs to be minimum of 64, max of 2048. Has to be highest 5 bit word, so 64. 128, 256, 512, 1024, 2048
        /// </summary>
        /// <param name="dBArray"></param>
        /// <param name="startFreq"></param>
        /// <param name="stopFreq"></param>
        /// <param name="returnCount"></param>
        /// <param name="FFTSize"></param>
        /// <param name="imageHandling"></param>
        /// <returns></returns>
		public static int SHAPI_GetFastSweep(double[] dBArray, double startFreq, double stopFreq, ref int returnCount, int FFTSize, int imageHandling)
        {
            // ampdata holds otherfft bins per 200 kHz step, index j standing for absolute step j +
            // start1 − 53; 53 steps are 10.6 MHz, close to IF_FREQ. After the chunks fill it, each
            // output point reads the bin nearest its frequency plus IF_FREQ and, with
            // imageHandling 0, the bin nearest its frequency minus IF_FREQ, keeps the lower of the
            // two, and converts it to dBm at the point's own frequency.
            int centeroffset, i, j, k, otherfft = 1;
            if (FFTSize > 4)
                otherfft = FFTSize / 2;
            // start1 and stop1 are 200 kHz step indices, so 100 MHz is step 500; the 0.0001 in
            // stop1 moves a stop exactly on a step up by one.
            int start1 = (int)Math.Floor(startFreq / 200000);
            double span = stopFreq - startFreq;
            //Calculate our center offset so we don't go below 552 since the other side will align to 800
            centeroffset = 80 - start1;
            // start1 of 50 (10 MHz) gives centeroffset 30, so the first chunk begins at step 27
            // rather than −3.
            if (centeroffset < 0)
                centeroffset = 0;
            int stop1 = (int)Math.Ceiling(.0001 + stopFreq / 200000.0);
            // Covers stop1 − start1 steps plus 2 · 53 for the offsets on both sides and one more.
            int targetcount = stop1 - start1 + 107;
            // Step 750 is 150 MHz; sweeps starting below it use band 0.
            if (start1 < 750)
                SetBand(0);
            else
                SetBand(1);

            double[] ampdata = new double[targetcount * otherfft];
            for (i = 0; i < targetcount * otherfft; i++)
            {
                ampdata[i] = 0;
            }
            if ((start1 < 80) && (imageHandling == 0))
            {
                // Below step 80 (16 MHz) with image removal, a separate ProcFSChunkLOW capture
                // from start1 + 53 to step 133 fills the low end of ampdata. cnts is the number of
                // bins per 200 kHz, round(32 · 200000 / 486111.1) = 13 for 32 bins at decimation
                // 1, and q = 16 − 13 = 3; each step's bins are copied in reversed order and the
                // edge bin on each side is copied into its neighbour.
                int loband = 82 - start1;
                double[] pwrdataLOW = new double[((loband) * otherfft)];
                ProcFSChunkLOW(pwrdataLOW, otherfft, start1 + 53, 133);
                for (i = start1; i <= 80; i++)
                {
                    int z = otherfft * (i - start1);
                    int cnts = (int)Math.Floor(.5 + otherfft / NATSPAN()
                        * 200000);
                    int q = (otherfft / 2 - cnts);
                    for (int x = 0; x < cnts; x++)
                    {
                        if (i < 80)
                            ampdata[(i - start1) * otherfft + x] = pwrdataLOW[z + (otherfft / 2 - 1 - q - x)];
                    }
                    for (int x = (otherfft / 2 + q); x < otherfft; x++)
                    {
                        if (i > start1)
                            ampdata[(i - start1 - 1) * otherfft + x] = pwrdataLOW[z + otherfft + (otherfft / 2 + q - x - 1)];
                    }
                    if (i > start1)
                        ampdata[(i - start1 - 1) * otherfft + otherfft / 2 + q - 1] = ampdata[(i - start1 - 1) * otherfft + otherfft / 2 + q];
                    if (i < 80)
                        ampdata[(i - start1) * otherfft + cnts] = ampdata[(i - start1) * otherfft + cnts - 1];
                }
            }
            // Under 20 MHz of span the two sides are read as separate chunks: the lower one into
            // ampdata from centeroffset, only when stop1 reaches step 80, and the upper one from
            // index 106, absolute step start1 + 53. Wider spans read one continuous chunk, split
            // at step 750 with a band change when the sweep runs from below 750 to above 850.
            if (span < 20000000)
            {
                //Process the two scens at once.
                if (stop1 >= 80)
                    ProcFSChunk(ampdata, centeroffset * otherfft, otherfft,
                        start1 + centeroffset - 53, stop1 - 53);
                System.Threading.Thread.Sleep(5);
                ProcFSChunk(ampdata, 106 * otherfft, otherfft, start1 + 53, stop1 + 53);
            }
            else
            {
                if ((start1 < 750) && stop1 > 850)
                {
                    ProcFSChunk(ampdata, centeroffset * otherfft, otherfft,
                        start1 + centeroffset - 53, 750);
                    int loopstart = 750 - (start1 - 53);
                    SetBand(1);
                    ProcFSChunk(ampdata, loopstart * otherfft, otherfft,
                        750, stop1 + 53);
                }
                else
                {
                    ProcFSChunk(ampdata, centeroffset * otherfft, otherfft,
                        start1 + centeroffset - 53, stop1 + 53);
                }
            }

            // Output points are 200000 / otherfft Hz apart; resolbw is the bin width of the
            // 2·otherfft point FFT, 7595.5 Hz for 32 bins at NATSPAN 486111.1, and with one bin
            // per step it stays 200000 and j is forced to 0.
            double itemStepSize = 200000.0 / otherfft;
            returnCount = (int)Math.Ceiling((stopFreq - startFreq) / 200000.0 * otherfft);
            double resolbw = 200000.0;
            if (otherfft > 1)
                resolbw = NATSPAN() / otherfft * 0.5;
            for (i = 0; i < returnCount; i++)
            {
                double amp1 = 0;
                double amp2 = 1000;
                if (imageHandling == 0)
                {
                    double rawitem = itemStepSize * i + startFreq;
                    // Lower side: the distance in Hz from the first ampdata step is mirrored about
                    // the nearest step, with k clamped at 0, so its bin index counts the other
                    // way.
                    double ii1 = rawitem - IF_FREQ() - (start1 - 53) * 200000;
                    if (rawitem < 16000000)
                    {
                        ii1 -= 8000;
                    }
                    // 8kHz offset in <2.5MHz ranges to get around VPP ripple that is 1MHz off
                    k = (int)Math.Floor(.5 + ii1 / 200000.0);
                    if (k < 0)
                        k = 0;
                    ii1 = k * 200000 - ii1;

                    j = (int)Math.Floor(.5 + ii1 / resolbw);
                    if (j < 0)
                        j = j + otherfft;
                    if (otherfft == 1)
                        j = 0;
                    amp1 = ampdata[k * otherfft + j];
                }
                // Upper side example: 100 MHz with start1 500 and IF 10694444.4 Hz gives
                // 21294444.4 Hz, step k 106 and 94444.4 Hz left, which at 7595.5 Hz per bin is bin
                // 12, so ampdata index 106 · 32 + 12; negative remainders wrap to the top of the
                // step's bins, matching the layout of TallySmallFFTPower.
                double ii2 = itemStepSize * i + startFreq + IF_FREQ() - (start1 - 53) * 200000;
                k = (int)Math.Floor(.5 + ii2 / 200000.0);
                ii2 = ii2 - k * 200000.0;
                j = (int)Math.Floor(.5 + ii2 / resolbw);
                if (j < 0)
                    j = j + otherfft;
                if (otherfft == 1)
                    j = 0;
                amp2 = ampdata[k * otherfft + j];
                if ((amp1 < amp2) && (imageHandling == 0))
                {
                    dBArray[i] = TodBm(amp1, startFreq + i * itemStepSize);
                }
                else
                {
                    dBArray[i] = TodBm(amp2, startFreq + i * itemStepSize);
                }
            }
            // kill the first one since it is bogus
            if ((start1 < 80) && (imageHandling == 0))
            {
                dBArray[0] = dBArray[1];
            }

            return 0;
        }

        /// <summary>
        /// Runs the measurement receiver. This DETUNES as it waits 65.536mS
        /// </summary>
        /// <param name="mrs">Measurement receiver structure</param>
        /// <returns></returns>
        public static int SHAPI_RunMeasurementReceiver(ref MEAS_RCVR_STRUCT mrs)
        {
            // Captures 65536 samples at mrs.RFFrequency, writes the actually tuned frequency back
            // even when the capture fails, and on success fills the FM, AM and level results using
            // the current decimation.
            double RFFREQUENCY = mrs.RFFrequency;

            Int32[] iBigI = new int[65536];
            Int32[] iBigQ = new int[65536];
            int ret = SHAPI_GetIQDataPacket(iBigI, iBigQ, ref RFFREQUENCY, 65536);
            mrs.RFFrequency = RFFREQUENCY;
            if (ret != 0)
                return ret;
            FillMeasRcvrStruct(ref mrs, lastDecimation, iBigI, iBigQ);
            return 0;
        }
        /// <summary>
        /// Get a IQ data packet for you to use. This detunes as it waits for 65.536mS.
        /// Advanced function, don't use this unless you know what you are doing, 
        /// use RunMeasurementReceiver instead.
        /// </summary>
        /// <param name="pIData">IOut Data array</param>
        /// <param name="pQData">Qout Data Array</param>
        /// <param name="centerFreq">Input/Output Frequency</param>
        /// <param name="size">Size of arrays you pass in need to be 65536</param>
        public static int SHAPI_GetIQDataPacket(Int32[] pIData, Int32[] pQData, ref double centerFreq, int size)
        {
            // Scales the requested centre by OSCFREQ, tunes only the primary LO with a nominal
            // span of 1000 Hz and reads size samples; size must be a multiple of 512 no larger
            // than 65536 to fit inBuf, with both arrays at least size long.
            if (FTDeviceOK == false)
                return ERROR_DEVICE_NOT_LOADED;
            centerFreq = centerFreq * OSCFREQ;
            SetBestFracStep(centerFreq, 1000.0, 0);
            int ret = GetSomeData(pIData, pQData, (uint)size);
            // Reports the actually tuned centre, the real LO minus the IF, scaled by the
            // oscillator ratio, and GetSomeData's error when the read failed.
            centerFreq = pri_LOActual * OSCFREQ - IF_FREQ();
            return ret;
        }
        /// <summary>
        /// Makes a classic NBFM/AM/Measurement reciever rec function locally
        /// </summary>
        /// <param name="MeasRcvrStruct"></param>
        /// <param name="decimation"></param>
        /// <param name="iBigI"></param>
        /// <param name="iBigQ"></param>
        private static void FillMeasRcvrStruct(ref MEAS_RCVR_STRUCT MeasRcvrStruct, int decimation, Int32[] iBigI, Int32[] iBigQ)
        {
            // Demodulates a 65536 sample capture. For FM the wrapped phase step between samples is
            // converted to Hz, its mean is the carrier offset, and after removing it and optional
            // filtering the peaks, RMS and audio frequency come from the last three quarters. For
            // AM the envelope is normalised to a mean of 0 and measured the same way in percent;
            // the RF level uses the summed raw power.
            double[] dout = new double[65536];
            double[] pfilt = new double[256];
            int i;
            double valn, basefreqold = 0, carrieroffset = 0;
            for (i = 0; i < 65536; i++)
            {
                valn = Math.Atan2(iBigQ[i], iBigI[i]);
                // dout is previous minus current phase, so a tone at +1 kHz gives −1000 Hz;
                // carrieroffset is then −1000 and RFCounter reads RFFrequency + 1000.
                dout[i] = basefreqold - valn;
                if (dout[i] > Math.PI) dout[i] -= 2 * Math.PI;
                if (dout[i] < -Math.PI) dout[i] += 2 * Math.PI;

                const double CYCLESPERRAD = 0.15915494309189535;
                dout[i] = dout[i] * CYCLESPERRAD * ADCCLK() / decimation;
                // Sample 0 is compared with a phase of 0, so it is left out of the mean, which
                // divides by 65535.
                if (i > 0) carrieroffset += dout[i];
                basefreqold = valn;
            }
            carrieroffset /= 65535.0;
            double rfc = MeasRcvrStruct.RFFrequency - carrieroffset;
            // Filter frequencies are in cycles per decimated sample: 1 kHz at decimation 4 and
            // 486111.1 Hz is about 0.00823.
            double apf = decimation * MeasRcvrStruct.AudioBPFreq / ADCCLK();
            for (i = 1; i < 65536; i++)
            {
                dout[i] -= carrieroffset;
            }
            if (MeasRcvrStruct.UseBPF != 0)
            {
                // This is the pole radius of BandPassFilter: 0.999 at decimation 1, falling by
                // 0.001 per decimation step.
                double bpfgain = 1 - decimation * 0.001; //keep DC out
                BandPassFilter(apf, 65536, dout, bpfgain);
            }
            if (MeasRcvrStruct.UseLPF != 0)
            {
                apf = decimation * MeasRcvrStruct.AudioLPFreq / ADCCLK();
                BuildWindowedSinc(apf, 255, pfilt);
                LowPassAudioData(65536, 255, dout, pfilt);
            }
            // Crossing counter: a sample below −100 / decimation Hz arms it, and the next sample
            // at or above 0 marks an upward crossing, placed by linear interpolation between the
            // two samples. The first crossing is the reference and each later one is counted, so
            // the period is (last − first) / crossings: crossings at 16400.3 and 16900.3 with 5
            // counted give 100 samples, 1215.3 Hz at 486111.1 Hz and decimation 4. The loop starts
            // at 16384, past the 256 samples LowPassAudioData leaves unfiltered.
            bool negold = false;
            double aZeroK1 = 0;
            double aZeroK2 = 0;
            int crossings = 0;
            bool oldR = false;
            double aZeroK;
            double FMaxMin = -1E9;
            double FMinMax = 1E9;
            double frms = 0;
            double fPeriodDev = 1E7;
            double fAudioInHertz = 0;
            for (i = 65536 / 4; i < 65536; i++)
            {
                if (dout[i] > FMaxMin)
                {
                    FMaxMin = dout[i];
                }
                if (dout[i] < FMinMax)
                {
                    FMinMax = dout[i];
                }
                frms += dout[i] * dout[i];
                if (negold && (dout[i] >= 0))
                {
                    negold = false;
                    aZeroK = -dout[i - 1] / (dout[i] - dout[i - 1]);
                    if (oldR)
                    {
                        aZeroK2 = aZeroK + i - 1;
                        crossings++;
                    }
                    else
                    {
                        aZeroK1 = aZeroK + i - 1;
                        oldR = true;
                    }
                }
                else if (dout[i] < -100.0 / decimation)
                {
                    negold = true;
                }
            }
            // Divides by 49152, the number of samples in the last three quarters.
            frms /= 65536.0 * .75;
            frms = Math.Sqrt(frms);
            // With no counted crossing the FM audio frequency stays 0.
            if (crossings != 0)
            {
                fPeriodDev = (aZeroK2 - aZeroK1) / crossings;
                fAudioInHertz = ADCCLK() / decimation / fPeriodDev;
            }
            MeasRcvrStruct.FMAudioFreq = fAudioInHertz;
            MeasRcvrStruct.RFCounter = rfc;
            MeasRcvrStruct.FMPeakPlus = FMaxMin;
            MeasRcvrStruct.FMPeakMinus = FMinMax;
            MeasRcvrStruct.FMRMS = frms;

            //Start of AM
            double AMaxMin = -1E9;
            double AMinMax = 1E9;
            // The envelope, the magnitude of each raw sample, reuses dout and is summed for the
            // normalisation below.
            double mag = 0;
            for (i = 0; i < 65536; i++)
            {
                dout[i] = Math.Sqrt(iBigQ[i] * iBigQ[i] + iBigI[i] * iBigI[i]);
                // update the total power of this signal
                mag += dout[i]; // assume really high gain for just power        
            }
            // Normalises the envelope to a mean of 1 and removes the 1, which leaves AM depth as
            // a fraction.
            double gain = 65536 / mag;
            for (i = 0; i < 65536; i++)
            {
                dout[i] *= gain;
                dout[i] -= 1.0;
            }
            // Same filters as the FM path, now run on the envelope.
            if (MeasRcvrStruct.UseBPF != 0)
            {
                apf = decimation * MeasRcvrStruct.AudioBPFreq / ADCCLK();
                double gain2 = 1 - decimation * 0.001; //keep DC out
                BandPassFilter(apf, 65536, dout, gain2);
            }
            if (MeasRcvrStruct.UseLPF != 0)
            {
                apf =
                    decimation * MeasRcvrStruct.AudioLPFreq / ADCCLK();
                BuildWindowedSinc(apf, 255, pfilt);
                LowPassAudioData(65536, 255, dout, pfilt);
            }
            // Same crossing counter as for FM, armed at −0.1 / decimation because the envelope is
            // a fraction rather than Hz.
            negold = false;
            aZeroK1 = 0;
            aZeroK2 = 0;
            crossings = 0;
            oldR = false;
            double AMRms = 0;
            for (i = 65536 / 4; i < 65536; i++)
            {
                AMRms += dout[i] * dout[i];
                if (dout[i] > AMaxMin)
                {
                    AMaxMin = dout[i];
                }
                if (dout[i] < AMinMax)
                {
                    AMinMax = dout[i];
                }
                if (negold && (dout[i] >= 0))
                {
                    negold = false;
                    aZeroK =
                        -dout[i - 1] / (dout[i] -
                        dout[i - 1]);
                    if (oldR)
                    {
                        aZeroK2 = aZeroK + i - 1;
                        crossings++;
                    }
                    else
                    {
                        aZeroK1 = aZeroK + i - 1;
                        oldR = true;
                    }
                }
                else if (dout[i] < -.1 / decimation)
                {
                    negold = true;
                }
            }
            AMRms /= 65536.0 * .75;
            AMRms = Math.Sqrt(AMRms);
            if (crossings != 0)
            {
                fPeriodDev = (aZeroK2 - aZeroK1) / crossings;
                fAudioInHertz = ADCCLK() / decimation / fPeriodDev;
            }
            MeasRcvrStruct.AMAudioFreq = fAudioInHertz;
            // Peaks and RMS are in percent of the mean envelope; the minus peak is negated so both
            // read positive for symmetric modulation.
            MeasRcvrStruct.AMPeakPlus = 100.0 * AMaxMin;
            MeasRcvrStruct.AMPeakMinus = -100.0 * AMinMax;
            MeasRcvrStruct.AMRMS = 100.0 * AMRms;
            double total = 0;
            // Total power of all 65536 raw samples, unfiltered, converted to dB with a fixed
            // offset.
            for (i = 0; i < 65536; i++)
            {
                total += iBigQ[i] * iBigQ[i] + iBigI[i] * iBigI[i];
            }
            MeasRcvrStruct.RFAmplitude = 10.0 * Math.Log10(total * 0.25) - 132.4532;
        }
        private static void BandPassFilter(double passfreq, int n, double[] data, double val)
        {
            // Two-pole resonator: the feedback terms 2·val·cos and −val² put the poles at radius
            // val and angle 2π·passfreq, and d0, d1, d2 are the feed-forward terms built from e;
            // the data is filtered in place.
            double c = Math.Cos(2 * Math.PI * passfreq);
            double e = (1 - 2 * val * c + val * val) / (2 - 2 * c);
            double d0 = 1 - e;
            double d1 = 2 * (e - val) * c;
            double d2 = val * val - e;
            double c1 = 2 * val * c;
            double c2 = -val * val;
            RecursiveFilter(d0, d1, d2, c1, c2, n, data);
        }
        private static void RecursiveFilter(double a0, double a1, double a2, double b1, double b2, int n, double[] data)
        {
            // In place: data[i] becomes a0·x[i] + a1·x[i−1] + a2·x[i−2] + b1·y[i−1] + b2·y[i−2],
            // where d1 and d3 keep the raw inputs before they are overwritten and data[i−1],
            // data[i−2] already hold outputs. The first two samples pass unchanged, so n must be
            // at least 2.
            double d1, d2, d3;
            d1 = data[0];
            d2 = data[1];
            for (int i = 2; i < n; i++)
            {
                d3 = d1;
                d1 = d2;
                d2 = data[i];
                data[i] = d2 * a0 + d1 * a1 + d3 * a2 + data[i - 1] * b1 + data[i - 2] * b2;
            }
        }
        /** Builds a windowed sinc low pass filter to run with the filter function. This uses an n
	 * sample sinc function.
	 */
        private static void BuildWindowedSinc(double fc, int n, double[] dWindow)
        {
            int i;
            double PI = 3.14159265359;
            // n2 is the centre tap, 127 for the 255 taps used here.
            int n2 = (n - 1) / 2;
            double tpwr = 0;
            for (i = 0; i < n; i++)
            {
                if (i == n2)
                {
                    dWindow[i] = (2 * PI * fc);
                }
                else
                {
                    // Sinc kernel at fc cycles per sample, with the centre tap at its limit
                    // 2 pi fc and a Blackman window applied.
                    dWindow[i] = (Math.Sin(2 * PI * fc * (i - n2)) / (i - n2));
                }
                dWindow[i] *= (0.42 - 0.5 * Math.Cos(2 * PI * i / (n - 1))
                    + 0.08 * Math.Cos(4 * PI * i / (n - 1)));
                tpwr += dWindow[i];//assumed that the gain is 1 anyway
            }
            // Dividing by the tap sum gives a DC gain of exactly 1.
            double gain = 1.0 / tpwr;
            for (i = 0; i < n; i++)
            {
                dWindow[i] *= gain;
            }
        }
        private static void LowPassAudioData(int outbufsize, int windowsize, double[] dData, double[] dWindow)
        {
            int j, k;
            // Filters in place from the end backward, so each output j still reads raw samples j −
            // windowsize to j − 1; samples 0 to windowsize keep their unfiltered values, and since
            // the centre tap falls on j − 128 for 255 taps the output lags the input by 128
            // samples.
            for (j = outbufsize - 1; j > windowsize; j--)
            {
                dData[j] = 0;
                for (k = 0; k < windowsize; k++)
                {
                    dData[j] += dData[j + k - windowsize] * dWindow[k];
                }
            }
        }


    }
}
