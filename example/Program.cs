using System;
using System.IO;
using HoundSharp;

namespace Example
{
    public class Program
    {
        public static void Main()
        {
            // The helper program lies beside this example.
            SA44B_Device.myPipeExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HOUND2PIPE.exe");
            SA44B_Device.SHAPI_Initialize();
            SA44B_Device.SHAPI_Configure(0, 0, 1, 1, 0, 0);
            Console.WriteLine("Temperature: {0} C", SA44B_Device.SHAPI_GetTemperature());

            // Slow sweep of 100 to 101 MHz and its highest point.
            int count = SA44B_Device.SHAPI_GetSlowSweepCount(100e6, 101e6, 512);
            double[] dB = new double[count];
            SA44B_Device.SHAPI_GetSlowSweep(dB, 100e6, 101e6, ref count, 512, 1, 0);
            int peak = 0;
            for (int i = 1; i < count; i++)
            {
                if (dB[i] > dB[peak])
                    peak = i;
            }
            // Points are spaced by the ADC clock (486111.111 Hz at clock 0) over the FFT size.
            Console.WriteLine("Sweep peak: {0:F3} MHz, {1:F1} dBm", (100e6 + peak * 486111.111 / 512) / 1e6, dB[peak]);

            // Measurement receiver at 50 MHz with a 3 kHz audio low-pass.
            MEAS_RCVR_STRUCT mrs = new MEAS_RCVR_STRUCT();
            mrs.RFFrequency = 50e6;
            mrs.UseLPF = 1;
            mrs.AudioLPFreq = 3000;
            SA44B_Device.SHAPI_RunMeasurementReceiver(ref mrs);
            Console.WriteLine("RFCounter: {0:F0} Hz", mrs.RFCounter);
            Console.WriteLine("FM: {0:F0} Hz audio, {1:F0} Hz peak", mrs.FMAudioFreq, mrs.FMPeakPlus);
            Console.WriteLine("AM: {0:F0} Hz audio, {1:F1} % rms", mrs.AMAudioFreq, mrs.AMRMS);

            SA44B_Device.SHAPI_CyclePowerOnExit();
        }
    }
}
