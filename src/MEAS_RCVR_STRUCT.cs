/*
 * Holds frequency, amplitude and audio readings as public fields of a value type, so assignment
 * copies every field.
 */
namespace HoundSharp
{
    public struct MEAS_RCVR_STRUCT
    {
        public double RFFrequency, AudioLPFreq, AudioBPFreq;
        public int UseLPF, UseBPF;
        public double RFCounter, AMAudioFreq, FMAudioFreq;
        public double RFAmplitude, FMPeakPlus, FMPeakMinus;
        public double FMRMS, AMPeakPlus, AMPeakMinus;
        public double AMRMS;
    }
}
