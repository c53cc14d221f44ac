/*
 * Tests the static SA44B_Device library against HOUND2PIPE.exe, whose simulated carriers,
 * temperature and external reference are set through environment variables before
 * SHAPI_Initialize. One fixture initializes the device for the whole class and cycles power after
 * the last test, so all tests share one connection, and settings left by one test carry into the
 * next. Tests that depend on attenuation, sensitivity, decimation or clock call Configure first.
 * Helpers run sweeps, IQ captures or the measurement receiver, and the tests check the peak
 * position, level or demodulated audio that the signal list predicts.
 */
using System;
using System.IO;
using Xunit;

namespace HoundSharp.Tests
{
    /// <summary>
    /// Starts the device stand-in beside the tests once; the library is static and holds one device.
    /// </summary>
    public class DeviceFixture : IDisposable
    {
        public DeviceFixture()
        {
            // Fields per carrier are FREQ LEVEL FMRATE FMDEV AMRATE AMDEPTH. 100.3 MHz at -30 dBm
            // serves the sweeps. 50 MHz at -20 dBm, with 1 kHz FM of 5 kHz deviation and 400 Hz AM
            // at 0.3 depth, serves the receiver and IQ tests. 525 kHz and 2000.2 MHz serve the
            // preamp test, and 4 MHz at -40 dBm serves the low-frequency sweeps.
            Environment.SetEnvironmentVariable("HOUND2PIPE_SIGNAL", "100.3e6 -30; 50e6 -20 1000 5000 400 0.3; 525e3 -30; 2000.2e6 -40; 4e6 -40");
            // 16 x -5.5 is -88, a whole number, so the 13 bit sensor word carries it exactly and
            // the temperature tests can compare with Assert.Equal.
            Environment.SetEnvironmentVariable("HOUND2PIPE_TEMPERATURE", "-5.5");
            // Null removes the variable, so the helper answers the reference detect with 0.
            Environment.SetEnvironmentVariable("HOUND2PIPE_EXTREF", null);
            SA44B_Device.myPipeExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HOUND2PIPE.exe");
            SA44B_Device.SHAPI_Initialize();
        }

        public void Dispose()
        {
            // Runs once after every test in the class.
            SA44B_Device.SHAPI_CyclePowerOnExit();
        }
    }

    /// <summary>
    /// xUnit builds one DeviceFixture for this class and disposes it after the class's tests have
    /// run.
    /// </summary>
    public class SA44B_DeviceTests : IClassFixture<DeviceFixture>
    {
        // Slow sweep points are spaced by the ADC clock at clock 0 over the FFT size.
        private const double SlowBin = 486111.111 / 512;

        private static int Peak(double[] dB)
        {
            // The first of equal maxima wins. An empty array gives 0, and a caller reading dB[0]
            // would then throw.
            int peak = 0;
            for (int i = 1; i < dB.Length; i++)
            {
                if (dB[i] > dB[peak])
                    peak = i;
            }
            return peak;
        }

        // A slow sweep (one average) or a fast sweep, which must fill as many points as its count gives.
        private static double[] Sweep(bool fast, double start, double stop, int fftSize, int imageHandling)
        {
            int count = fast ? SA44B_Device.SHAPI_GetFastSweepCount(start, stop, fftSize)
                : SA44B_Device.SHAPI_GetSlowSweepCount(start, stop, fftSize);
            double[] dB = new double[count];
            // Starts at 0, so the equality check below only passes if the sweep itself reports the
            // number of points it filled.
            int returnCount = 0;
            Assert.Equal(0, fast ? SA44B_Device.SHAPI_GetFastSweep(dB, start, stop, ref returnCount, fftSize, imageHandling)
                : SA44B_Device.SHAPI_GetSlowSweep(dB, start, stop, ref returnCount, fftSize, 1, imageHandling));
            Assert.Equal(count, returnCount);
            return dB;
        }

        // The highest point lies within tolerance of index and within 2 dB of level.
        private static void AssertPeak(double[] dB, double index, double tolerance, double level)
        {
            int peak = Peak(dB);
            // tolerance is counted in points, not Hz.
            Assert.InRange(peak, index - tolerance, index + tolerance);
            Assert.InRange(dB[peak], level - 2, level + 2);
        }

        private static double SweepPeak(double start, double stop, int imageHandling)
        {
            double[] dB = Sweep(false, start, stop, 512, imageHandling);
            return dB[Peak(dB)];
        }

        // Captures size IQ samples tuned to centre, which then holds the tuned centre, and
        // gives their mean magnitude in counts.
        private static double CaptureMagnitude(ref double centre, int size)
        {
            int[] pI = new int[size];
            int[] pQ = new int[size];
            // centre goes in as the requested frequency and comes back as the tuned centre.
            Assert.Equal(0, SA44B_Device.SHAPI_GetIQDataPacket(pI, pQ, ref centre, size));
            double mag = 0;
            for (int i = 0; i < pI.Length; i++)
                mag += Math.Sqrt((double)pI[i] * pI[i] + (double)pQ[i] * pQ[i]);
            return mag / pI.Length;
        }

        // A filter frequency of 0 leaves that filter off.
        private static MEAS_RCVR_STRUCT Receive(double freq, double lowPass, double bandPass = 0)
        {
            MEAS_RCVR_STRUCT mrs = new MEAS_RCVR_STRUCT();
            mrs.RFFrequency = freq;
            // Each filter's enable flag follows whether its frequency is above zero.
            mrs.UseLPF = lowPass > 0 ? 1 : 0;
            mrs.AudioLPFreq = lowPass;
            mrs.UseBPF = bandPass > 0 ? 1 : 0;
            mrs.AudioBPFreq = bandPass;
            Assert.Equal(0, SA44B_Device.SHAPI_RunMeasurementReceiver(ref mrs));
            return mrs;
        }

        [Fact]
        public void Configure_RejectsDecimationAndClockOutOfRange()
        {
            // Decimation 0 and 17 and clock -1 and 2 all give 200, which bounds decimation to
            // 1..16 and clock to 0..1, the same ranges the helper's (d & 15) + 1 decimation and
            // clock 0 or 1 can hold.
            Assert.Equal(200, SA44B_Device.SHAPI_Configure(0, 0, 1, 0, 0, 0));
            Assert.Equal(200, SA44B_Device.SHAPI_Configure(0, 0, 1, 17, 0, 0));
            Assert.Equal(200, SA44B_Device.SHAPI_Configure(0, 0, 1, 1, 0, -1));
            Assert.Equal(200, SA44B_Device.SHAPI_Configure(0, 0, 1, 1, 0, 2));
        }

        [Fact]
        public void SlowSweep_FindsCarrierAtItsLevel()
        {
            // 25 dB is past the four rows (0 to 15 dB) of the calibration's flatness tables.
            foreach (double atten in new[] { 0.0, 25.0 })
            {
                Assert.Equal(0, SA44B_Device.SHAPI_Configure(atten, 0, 1, 1, 0, 0));
                // The carrier is 0.3 MHz above the start: 300000 / 949.44 Hz is about 316 points.
                AssertPeak(Sweep(false, 100e6, 101e6, 512, 0), 0.3e6 / SlowBin, 2, -30);
            }
        }

        [Fact]
        public void FastSweep_PeaksAtCarrier()
        {
            Assert.Equal(0, SA44B_Device.SHAPI_Configure(0, 0, 1, 1, 0, 0));
            // 32 points per 200 kHz step.
            AssertPeak(Sweep(true, 100e6, 101e6, 64, 0), 0.3e6 / 6250, 1, -30);
            // FFT size 2048, the largest allowed, gives 1024 points per step.
            AssertPeak(Sweep(true, 100e6, 101e6, 2048, 0), 0.3e6 / 195.3125, 4, -30);
        }

        [Fact]
        public void SlowSweep_ImageRejectBelow20MHzKeepsCarrier()
        {
            Assert.Equal(0, SA44B_Device.SHAPI_Configure(0, 0, 1, 1, 0, 0));
            // The 4 MHz carrier is 70 kHz above 3.93 MHz, about 73.7 points at 949.44 Hz per
            // point.
            AssertPeak(Sweep(false, 3.93e6, 4.93e6, 512, 0), 0.07e6 / SlowBin, 2, -40);
        }

        [Fact]
        public void FastSweep_LowChunkBelow16MHzKeepsCarrier()
        {
            Assert.Equal(0, SA44B_Device.SHAPI_Configure(0, 0, 1, 1, 0, 0));
            // 3 MHz above the 1 MHz start at 6250 Hz per point is point 480.
            AssertPeak(Sweep(true, 1e6, 10e6, 64, 0), 3e6 / 6250, 1, -40);
        }

        [Fact]
        public void SlowSweep_LowSensitivityReadsAsMid()
        {
            Assert.Equal(0, SA44B_Device.SHAPI_Configure(0, 0, 1, 1, 0, 0));
            // Mid sensitivity (1) is the reference. The helper shifts raw level by -16 or +12 dB
            // for the other settings, so low (0) must still read within 1 dB of it.
            double mid = SweepPeak(100e6, 101e6, 0);
            Assert.Equal(0, SA44B_Device.SHAPI_Configure(0, 0, 0, 1, 0, 0));
            Assert.InRange(SweepPeak(100e6, 101e6, 0), mid - 1, mid + 1);
        }

        [Fact]
        public void SlowSweep_PreampOnReadsAsOff()
        {
            try
            {
                // One chunk around 525 kHz, where the rolloff table applies, and 2000.2 MHz in the high band.
                Assert.Equal(0, SA44B_Device.SHAPI_Configure(0, 0, 1, 1, 0, 0));
                SA44B_Device.SHAPI_SetPreamp(0);
                // The helper adds 8 dB of preamp gain below 1 MHz and 10 dB above, so both
                // readings within 1 dB means the sweep removes that gain.
                double low = SweepPeak(425e3, 625e3, 1);
                SA44B_Device.SHAPI_SetPreamp(1);
                Assert.InRange(SweepPeak(425e3, 625e3, 1), low - 1, low + 1);
                Assert.Equal(0, SA44B_Device.SHAPI_Configure(0, 1, 1, 1, 0, 0));
                SA44B_Device.SHAPI_SetPreamp(0);
                double high = SweepPeak(2000e6, 2001e6, 0);
                SA44B_Device.SHAPI_SetPreamp(1);
                Assert.InRange(SweepPeak(2000e6, 2001e6, 0), high - 1, high + 1);
            }
            finally
            {
                // The preamp state outlives this test on the shared device, so it is switched off
                // even when an assertion fails.
                SA44B_Device.SHAPI_SetPreamp(0);
            }
        }

        [Fact]
        public void MeasurementReceiver_ReadsCarrierFMAndAM()
        {
            Assert.Equal(0, SA44B_Device.SHAPI_Configure(0, 0, 1, 1, 0, 0));
            MEAS_RCVR_STRUCT mrs = Receive(50e6, 3000);
            // 1 kHz FM with 5 kHz deviation sets the FM limits, and 400 Hz AM sets the AM audio
            // window.
            Assert.InRange(mrs.RFCounter, 50e6 - 20, 50e6 + 20);
            Assert.InRange(mrs.FMAudioFreq, 990, 1010);
            Assert.InRange(mrs.FMPeakPlus, 4500, 5500);
            Assert.InRange(mrs.AMAudioFreq, 396, 404);
            // 30 % AM is 21.2 % rms.
            Assert.InRange(mrs.AMRMS, 19, 23.5);
        }

        [Fact]
        public void MeasurementReceiver_BothOrNeitherFilterReadsAM()
        {
            Assert.Equal(0, SA44B_Device.SHAPI_Configure(0, 0, 1, 1, 0, 0));
            // Covers the low-pass plus band-pass case and the no-filter case with the same AM
            // limits.
            foreach (MEAS_RCVR_STRUCT mrs in new[] { Receive(50e6, 3000, 400), Receive(50e6, 0) })
            {
                Assert.InRange(mrs.AMAudioFreq, 396, 404);
                Assert.InRange(mrs.AMRMS, 19, 23.5);
            }
        }

        [Fact]
        public void MeasurementReceiver_OnClock1ReadsAudioFrequencies()
        {
            // With clock 1, the helper samples at 468750 Hz and negates each carrier's baseband
            // frequency, so the audio must still decode.
            Assert.Equal(0, SA44B_Device.SHAPI_Configure(0, 0, 1, 1, 0, 1));
            MEAS_RCVR_STRUCT mrs = Receive(50e6, 3000);
            Assert.InRange(mrs.FMAudioFreq, 990, 1010);
            Assert.InRange(mrs.AMAudioFreq, 396, 404);
        }

        [Fact]
        public void MeasurementReceiver_LowPassRemovesAudioAboveCutOff()
        {
            Assert.Equal(0, SA44B_Device.SHAPI_Configure(0, 0, 1, 16, 0, 0));
            // A 300 Hz low-pass sits below the 1 kHz FM rate, so the 5 kHz deviation must fall
            // below 500 Hz.
            Assert.InRange(Receive(50e6, 300).FMPeakPlus, 0, 500);
        }

        [Fact]
        public void IQDataPacket_HoldsCarrierAtTunedCentre()
        {
            Assert.Equal(0, SA44B_Device.SHAPI_Configure(0, 0, 1, 1, 0, 0));
            double centre = 50e6;
            double mag = CaptureMagnitude(ref centre, 65536);
            Assert.InRange(centre, 50e6 - 1000, 50e6 + 1000);
            // A -20 dBm carrier is 10961 counts at mid sensitivity, 0 dB attenuation.
            Assert.InRange(mag, 10961 * 0.9, 10961 * 1.1);
        }

        [Fact]
        public void ConfigureFast_ChangesAttenuation()
        {
            // Setting 5 dB first means the 25 dB call has to change a state that is already set.
            // The helper applies attenuation in 5 dB steps.
            Assert.Equal(0, SA44B_Device.SHAPI_ConfigureFast(5, 0, 1, 1, 0, 0));
            Assert.Equal(0, SA44B_Device.SHAPI_ConfigureFast(25, 0, 1, 1, 0, 0));
            double centre = 50e6;
            // 25 dB takes the -20 dBm carrier from 10961 counts to 616.
            Assert.InRange(CaptureMagnitude(ref centre, 4096), 616 * 0.9, 616 * 1.1);
        }

        [Fact]
        public void OscRatio_MovesTunedCentre()
        {
            Assert.Equal(0, SA44B_Device.SHAPI_Configure(0, 0, 1, 1, 0, 0));
            double nominal = 50e6;
            // The nominal capture gives the tuned centre without any ratio applied, for
            // comparison.
            CaptureMagnitude(ref nominal, 4096);
            double shifted = 50e6;
            SA44B_Device.SHAPI_SetOscRatio(1 + 1e-5);
            try
            {
                CaptureMagnitude(ref shifted, 4096);
            }
            finally
            {
                // The ratio persists on the shared device, so it is restored even if the capture
                // fails.
                SA44B_Device.SHAPI_SetOscRatio(1.0);
            }
            // 10 ppm of 50 MHz is 500 Hz.
            Assert.True(shifted - nominal > 400, (shifted - nominal).ToString());
        }

        [Fact]
        public void GetRBW_ScalesWithDecimationAndFFTSize()
        {
            Assert.Equal(1600.0, SA44B_Device.SHAPI_GetRBW(1024, 1));
            // Doubling the FFT size and doubling decimation each halve the RBW: 1600 / 2 / 2 = 400
            // Hz.
            Assert.Equal(400.0, SA44B_Device.SHAPI_GetRBW(2048, 2));
        }

        [Fact]
        public void Temperature_ReadsSensor()
        {
            Assert.Equal(-5.5, SA44B_Device.SHAPI_GetTemperature());
        }

        [Fact]
        public void SelectExt10MHz_WithoutReference_ReturnsNoExtRef()
        {
            // 201 is the result when the helper reports no external reference.
            Assert.Equal(201, SA44B_Device.SHAPI_SelectExt10MHz());
        }

        [Fact]
        public void CyclePort_DeviceStillAnswers()
        {
            Assert.Equal(0, SA44B_Device.SHAPI_CyclePort());
            // A fresh temperature read shows the link still answers after the port cycle.
            Assert.Equal(-5.5, SA44B_Device.SHAPI_GetTemperature());
        }

        [Fact]
        public void CyclePowerOnExit_HelperEndsAndDeviceReconnects()
        {
            SA44B_Device.SHAPI_CyclePowerOnExit();
            // Initialize must reconnect here so that later tests and the fixture's Dispose still
            // have a device.
            Assert.Equal(0, SA44B_Device.SHAPI_Initialize());
            Assert.Equal(-5.5, SA44B_Device.SHAPI_GetTemperature());
        }
    }
}
