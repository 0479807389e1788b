/*
 * Turns one split-beam channel's complex echo samples into pulse-compressed power and angle values
 * and, on request, into a target-strength-versus-frequency curve for one target. A non-empty
 * ChannelIdLong binds the channel's transceiver and processing parameters, then opens the sample
 * stream. Parameter changes rebuild the receive filter, the transmit replica and its
 * autocorrelation spectrum. NotifyDataChanged compresses each ping's four quadrant signals into
 * PowerData. ParameterAcquisition serves PowerData and FrequencyTSData, computing the latter only
 * when the window around TracePeakSampleIndex holds one peak with stable phase. Replica, ping and
 * read work share one lock object.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Lornevia.CommonAndInterfaces.Interop.ProcessingManagement;
using Lornevia.CommonAndInterfaces.Utility.Encode;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Interop.Object;
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;
using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;
using CenterSpace.NMath.Core;
using Lornevia.CommonAndInterfaces.Utility;
using System.IO;
using Lornevia.CommonAndInterfaces.Utility.Logging;
using System.Globalization;
using Lornevia.CommonAndInterfaces.Utility.Parameter;

namespace Lornevia.EchoSounderProcessing
{
    /// <summary>
    /// COM component for one transceiver channel. It becomes active only after ParameterChanging
    /// supplies a non-empty ChannelIdLong. That event registers the channel parameters and opens
    /// the Complex4Float32 sample subscription. Incoming data, replica rebuilds and PowerData and
    /// FrequencyTSData reads are serialised on m_powerDataLockObject.
    /// </summary>
    [Guid("B2D84ADB-9E31-4a40-B873-8EBD8A131DA4")]
    [ProgId("Lornevia.EchoSounderProcessing.WBTChannelProcessing")]
    [ComVisible(true)]
    public class WBTChannelProcessing : ParameterProviderComponent, IProcessedDataSubscriber, IObjectRunControl
    {
        // Variables used to describe different frequencies in Hz
        private static readonly double[] NOMINAL_FREQUENCIES = new double[] { 38000.0, 70000.0, 120000.0, 200000.0, 330000.0 };
        /// <summary>
        /// Scale between a level in dB and the short power code in PowerData: code =
        /// DBW2EKCONVERSION × 20·log10(amplitude), and CheckOnePeak divides by it to get dB back.
        /// For an amplitude of 0.01, −40 dB × 85.0413592 = −3401.65, stored as −3401.
        /// </summary>
        private const double DBW2EKCONVERSION = 85.0413592;
        /// <summary>
        /// Number of frequency steps across the sweep band. m_frequencyArray has one more entry so
        /// both band edges fit, and FrequencyTSData holds the two edges followed by this many TS
        /// values.
        /// </summary>
        private const int MAX_FREQUENCY_SIZE = 1000;
        /// <summary>
        /// Length that every time-domain window is zero-padded to before its FFT; the
        /// FrequencyTSData path only proceeds when its window is shorter than this.
        /// </summary>
        private const int STANDARD_FFT_SIZE = 8192;
        /// <summary>
        /// Rate in Hz of the receive filter taps; divided by m_decimationFactor it gives the rate
        /// of the compressed signal, used when mapping a frequency to an FFT bin.
        /// </summary>
        private const int SAMPLE_FREQUENCY = 2000000;
        /// <summary>
        /// Used with transmit power P to scale the replica amplitude to sqrt(P × 75 / 2); for P =
        /// 1000 this is about 193.6.
        /// </summary>
        private const double TRANSDUCER_IMPEDANCE = 75.0;
        /// <summary>
        /// Divisor that averages the four quadrant compressed signals into m_RxPulseCompressedSum.
        /// </summary>
        private const int NUMBER_OF_SPLITBEAM_CHANNELS = 4;
        protected IParameterServerDN m_parameterServer;
        protected ParameterProxySet m_parameterSet;
        /// <summary>
        /// Prefix passed to ParameterProxySet.Subscribe once every channel parameter has been
        /// added.
        /// </summary>
        protected string m_serverApplicationPrefix = "Local";
        private string m_applicationDataFolder;
        /// <summary>
        /// Cookie written by OpenSubscription; 0 means no sample subscription yet. It blocks a
        /// second subscription, filters NotifyDataChanged calls and tells ReleaseServices what to
        /// close.
        /// </summary>
        private int m_sampleDataComplexSplitCookie;
        /// <summary>
        /// Set from ChannelIdLong; used in parameter paths, in the subscription string and, through
        /// its third space-separated field, in the rx filter folder name.
        /// </summary>
        private string m_channelID;
        private IProcessedDataPublisher m_transceiverDataServer;
        /// <summary>
        /// Sweep band in Hz, Sweep × PulseLength, set by GetTxSignal and spread over
        /// m_frequencyArray.
        /// </summary>
        private double m_bandWidth;
        /// <summary>
        /// Decimation from the filter rate to the compressed signal rate, (m_RxFilter.Length + 1) /
        /// 4, set in GetTxSignal and used in every frequency-to-bin mapping.
        /// </summary>
        private int m_decimationFactor;
        /// <summary>
        /// Guards the replica vectors, the compressed vectors and m_powerAngleData between the
        /// sample callback, the parameter callbacks and host reads.
        /// </summary>
        private object m_powerDataLockObject = new object();
        /// <summary>
        /// Metres per sample, SoundVelocity × SampleInterval / 2, computed at the first ping that
        /// needs it; while it is 0 UpdateMatchedFilterCoefficients builds nothing. For 1500 m/s and
        /// 8 µs it is 0.006 m.
        /// </summary>
        private double m_sampleDistance;
        /// <summary>
        /// Transmit replica at the compressed signal rate, scaled by the transmit amplitude; its
        /// squared norm normalises each compressed ping.
        /// </summary>
        private FloatComplexVector m_TxSignal = new FloatComplexVector();
        /// <summary>
        /// Conjugated, time-reversed m_TxSignal; convolving a received signal with it correlates
        /// that signal with the replica.
        /// </summary>
        private FloatComplexVector m_TxSignalConjReverse = new FloatComplexVector();
        /// <summary>
        /// Receive filter taps read from file: for FM a mirrored filter of 2n − 1 taps built from
        /// an n-tap file, for CW the file's taps as they are.
        /// </summary>
        private FloatComplexVector m_RxFilter = new FloatComplexVector();
        private FloatComplexVector m_RxSignalPortFore = new FloatComplexVector();
        private FloatComplexVector m_RxSignalForeStarboard = new FloatComplexVector();
        private FloatComplexVector m_RxSignalStarboardAft = new FloatComplexVector();
        private FloatComplexVector m_RxSignalAftPort = new FloatComplexVector();
        /// <summary>
        /// Per-quadrant matched-filter outputs, kept after each ping because the angle packing and
        /// FrequencyTSData both read them.
        /// </summary>
        private FloatComplexVector m_RxPulseCompressedPortFore = new FloatComplexVector();
        private FloatComplexVector m_RxPulseCompressedForeStarboard = new FloatComplexVector();
        private FloatComplexVector m_RxPulseCompressedStarboardAft = new FloatComplexVector();
        private FloatComplexVector m_RxPulseCompressedAftPort = new FloatComplexVector();
        private FloatComplexVector m_RxPulseCompressedSum = new FloatComplexVector();
        /// <summary>
        /// FFT of the windowed, normalised replica autocorrelation, stored three times end to end
        /// so it can be indexed with the same bin numbers as the target spectrum.
        /// </summary>
        private FloatComplexVector m_FFTTxSignalAutoCorrelated = new FloatComplexVector();
        private StringParameter m_channelIdentifier = new StringParameter();
        /// <summary>
        /// Set through the registered TracePeakSampleIndex parameter; the sample index that centres
        /// the FrequencyTSData window. With a sweep, values of 0 or less make FrequencyTSData
        /// NotAvailable.
        /// </summary>
        private IntParameter m_tracePeakSampleIndex = new IntParameter();
        private DoubleParameter m_NominalFrequency = new DoubleParameter();
        /// <summary>
        /// One int per sample: the low 16 bits hold the power code, the high 16 bits the two packed
        /// angle bytes.
        /// </summary>
        private IntArrayParameter m_powerAngleData = new IntArrayParameter();
        /// <summary>
        /// Layout: entry 0 is the lowest frequency, entry 1 the highest, and the TS values start at
        /// entry 2.
        /// </summary>
        private FloatArrayParameter m_frequencyTSData = new FloatArrayParameter();
        /// <summary>
        /// Frequencies in Hz from Frequency to Frequency + bandwidth in MAX_FREQUENCY_SIZE equal
        /// steps, rebuilt with each FM replica.
        /// </summary>
        private float[] m_frequencyArray = new float[MAX_FREQUENCY_SIZE + 1];
        /// <summary>
        /// Proxies for server parameters; each is bound to a path and a change handler in
        /// ParameterChanging, and the public properties below read them.
        /// </summary>
        private DoubleParameterProxy sampleInterval = new DoubleParameterProxy();
        private DoubleParameterProxy sweep = new DoubleParameterProxy();
        private DoubleParameterProxy slope = new DoubleParameterProxy();
        private DoubleParameterProxy pulseLength = new DoubleParameterProxy();
        private DoubleParameterProxy frequency = new DoubleParameterProxy();
        private DoubleParameterProxy transmitPower = new DoubleParameterProxy();
        private DoubleParameterProxy gain = new DoubleParameterProxy();
        private DoubleParameterProxy soundVelocity = new DoubleParameterProxy();
        private DoubleParameterProxy absorptionCoefficient = new DoubleParameterProxy();
        private DoubleParameterProxy angleSensitivityAthwartship = new DoubleParameterProxy();
        private DoubleParameterProxy angleSensitivityAlongship = new DoubleParameterProxy();
        private DoubleParameterProxy maxFrequencyPhaseStepDeviation = new DoubleParameterProxy();
        private DoubleParameterProxy distanceBeforeTracePeak = new DoubleParameterProxy();
        private DoubleParameterProxy distanceAfterTracePeak = new DoubleParameterProxy();
        private DoubleParameterProxy thresholdRelativePeakDB = new DoubleParameterProxy();
        private IntParameterProxy wbtCwMatchFilter = new IntParameterProxy();
        private IFormatProvider formatProvider;

        
        /// <summary>
        /// Invariant culture keeps filter-file numbers parsing with '.' as the decimal separator
        /// whatever the machine locale is. The handlers and the provided parameters are joined to
        /// the base here.
        /// </summary>
        public WBTChannelProcessing()
        {
            formatProvider = System.Globalization.CultureInfo.InvariantCulture;
            ParameterChanging += WBTChannelProcessing_ParameterChanging;
            ParameterAcquisition += WBTChannelProcessing_ParameterAcquisition;
            // ParameterChanging and ParameterAcquisition compare args.Name against these
            // registered names.
            RegisterParameter("ChannelIdLong", m_channelIdentifier);
            RegisterParameter("TracePeakSampleIndex", m_tracePeakSampleIndex);
            RegisterParameter("PowerData", m_powerAngleData);
            RegisterParameter("FrequencyTSData", m_frequencyTSData);
            RegisterParameter("WBTNominalFrequency", m_NominalFrequency);
        }

        /// <summary>
        /// Takes the host's parameter server and sample-data server, and initializes the parameter
        /// set on that server. Counterpart of ReleaseServices.
        /// </summary>
        public void InitializeServices(IParameterServerDN parameterServer, IProcessedDataPublisher transceiverDataServer)
        {
            // ParameterChanging later uses m_parameterSet directly, and samples are only
            // subscribed when m_transceiverDataServer is non-null, so this must run before
            // ChannelIdLong arrives.
            m_parameterServer = parameterServer;
            m_transceiverDataServer = transceiverDataServer;
            m_parameterSet = new ParameterProxySet();
            m_parameterSet.Initialize(m_parameterServer);
            // Root of the per-case rx filter folders searched in BuildRXFilterArray.
            m_applicationDataFolder = ApplicationProperties.ApplicationDataFolder;
        }
        /// <summary>
        /// Terminates data subscriptions to Platform and Sampledata server
        /// Unsubscribes parameterset
        /// Terminate parameterset
        /// </summary>
        public void ReleaseServices()
        {
            // A zero cookie means OpenSubscription never ran, so there is nothing to close.
            if (m_sampleDataComplexSplitCookie != 0)
                m_transceiverDataServer.CloseDataSubscription(m_sampleDataComplexSplitCookie);
			
            // Unsubscribe precedes Terminate, and the set is dropped so a second call skips this
            // block.
            if ((m_parameterSet != null) && (m_parameterSet.Parameters != null))
            {
                m_parameterSet.Unsubscribe();
                m_parameterSet.Terminate();
                m_parameterSet = null;
            }
            m_parameterServer = null;
        }

        /// <summary>
        /// LoadConfiguration, Start and Stop are empty; the channel's work is driven by
        /// ChannelIdLong and the data callback instead.
        /// </summary>
        public void LoadConfiguration(object pUnkConfigManager)
        {
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        /// <summary>
        /// Called when we subscribe to see if there is any data to read.
        /// </summary>
        void ComplexSampleDataSubscription()
        {
            try
            {
                // only subscribe if we have a valid channel id
                if (m_transceiverDataServer != null)
                {
                    // Builds "Sampledata,ChannelID=<id>,SampleDataType=Complex4Float32" and opens
                    // it once; the cookie OpenSubscription writes is the one NotifyDataChanged
                    // later matches.
                    string subscriptionString = "Sampledata,";
                    subscriptionString += "ChannelID=" + m_channelID + ",";
                    subscriptionString += "SampleDataType=Complex4Float32";

                    // Only go once into the subscription state
                    if (m_sampleDataComplexSplitCookie == 0)
                        m_transceiverDataServer.OpenSubscription(subscriptionString, this, ref m_sampleDataComplexSplitCookie);
                }
            }
            catch (Exception e)
            {
                // A failed subscription is only logged, so the channel then receives no samples.
                MsgLog.LogDebugMessage(e.ToString());
            }
        }

        /// <summary>
        /// Data received interface function.
        /// </summary>
        /// <param name="lCookie"></param>
        /// <param name="nBufLength"></param>
        /// <param name="pBuf"></param>
        public void NotifyDataChanged(int lCookie, int nBufLength, byte[] pBuf)
        {
            try
            {                
                // The lock keeps ParameterAcquisition from reading PowerData or the compressed
                // vectors mid-ping, and parameter callbacks from swapping the replica mid-ping.
                lock (m_powerDataLockObject)
                {
                    // Buffers carrying other cookies are ignored.
                    if (lCookie == m_sampleDataComplexSplitCookie)
                    {
                        // With no sweep and the CW matched filter off, PowerData is emptied
                        // instead of computed. A negative sweep still takes the compression path.
                        if (Sweep == 0.0 && WBTCwMatchFilter == 0)
                        {
                            m_powerAngleData.Resize(0);
                        }
                        else
                        {     
                            // The sample distance is taken once from the first ping's
                            // SoundVelocity and SampleInterval, then the replica is built, since
                            // UpdateMatchedFilterCoefficients does nothing while it is 0. Monitor
                            // locks are re-entrant, so the nested lock in that call does not
                            // block.
                            if (m_sampleDistance == 0.0)
                            {
                                m_sampleDistance = SoundVelocity * SampleInterval / 2.0;
                                this.UpdateMatchedFilterCoefficients();
                            }
                            // The buffer is read into a SplitBeamSampleCollection whose array
                            // length comes from NoOfSamples.
                            DynamicSerializer serializer = new DynamicSerializer(new BinaryReader(new MemoryStream(pBuf)));
                            SplitBeamSampleCollection sampleCollection = new SplitBeamSampleCollection();
                            serializer.ReadFromStream(sampleCollection);
                            // Compression uses the replica current at this moment; a rebuild from
                            // a parameter callback waits for the lock.
                            this.CalculatePulseCompressedSplitBeamData(ref sampleCollection);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogDebugMessage("Exception in NotifyDataChanged: " + e.ToString());
            }
        }

        private void CalculatePulseCompressedSplitBeamData(ref SplitBeamSampleCollection splitBeamCollection)
        {
            // The pulse compressed receive signal is conj( convolve(conj(TX), rxFilter * RX) ) = convolve( convolve(TX ,rxFilter), RX ) 
            // When multiplying by the autocorrelated TX signal in the frequency domain, it is important that this TX signal is the same as
            // utilized in the pulse compression step in the time domain. The resampling in the convolution result must thererfore be the same.

            if (m_RxPulseCompressedSum.Length != splitBeamCollection.NoOfSamples || m_powerAngleData.Length != splitBeamCollection.NoOfSamples)
            {
                // Buffers are resized only when the ping length changes, so pings of equal length
                // reuse them.
                m_RxSignalPortFore.Resize(splitBeamCollection.NoOfSamples);
                m_RxSignalForeStarboard.Resize(splitBeamCollection.NoOfSamples);
                m_RxSignalStarboardAft.Resize(splitBeamCollection.NoOfSamples);
                m_RxSignalAftPort.Resize(splitBeamCollection.NoOfSamples);
                m_RxPulseCompressedSum.Resize(splitBeamCollection.NoOfSamples);
                m_powerAngleData.Resize(splitBeamCollection.NoOfSamples);
            }


            for (int i = 0; i < splitBeamCollection.NoOfSamples; i++)
            {
                // Each sample holds the four quadrant values as real/imaginary float pairs.
                m_RxSignalPortFore[i] = new FloatComplex(splitBeamCollection.splitBeamSample[i].PortForeRe, splitBeamCollection.splitBeamSample[i].PortForeIm);
                m_RxSignalForeStarboard[i] = new FloatComplex(splitBeamCollection.splitBeamSample[i].ForeStarboardRe, splitBeamCollection.splitBeamSample[i].ForeStarboardIm);
                m_RxSignalStarboardAft[i] = new FloatComplex(splitBeamCollection.splitBeamSample[i].StarboardAftRe, splitBeamCollection.splitBeamSample[i].StarboardAftIm);
                m_RxSignalAftPort[i] = new FloatComplex(splitBeamCollection.splitBeamSample[i].AftPortRe, splitBeamCollection.splitBeamSample[i].AftPortIm);
            }

            // Calculate the norm value of the TxSignal (if a normalized TX signal would be used it would not be necessary to calculate normValueTx) 
            float normValueTx = m_TxSignal.TwoNorm() * m_TxSignal.TwoNorm();

            // Create a convolution   
            FloatComplex1DConvolution convolution = new FloatComplex1DConvolution(m_TxSignalConjReverse, splitBeamCollection.NoOfSamples);
            // Dividing by the squared replica norm scales the output so a received signal equal to
            // a × replica compresses to a peak of a.
            m_RxPulseCompressedPortFore = convolution.Convolve(m_RxSignalPortFore) / (FloatComplex)normValueTx;
            m_RxPulseCompressedForeStarboard = convolution.Convolve(m_RxSignalForeStarboard) / (FloatComplex)normValueTx;
            m_RxPulseCompressedStarboardAft = convolution.Convolve(m_RxSignalStarboardAft) / (FloatComplex)normValueTx;
            m_RxPulseCompressedAftPort = convolution.Convolve(m_RxSignalAftPort) / (FloatComplex)normValueTx;


            // The four compressed quadrants are averaged into one signal used for power.
            m_RxPulseCompressedSum = (m_RxPulseCompressedPortFore + m_RxPulseCompressedForeStarboard + m_RxPulseCompressedStarboardAft + m_RxPulseCompressedAftPort) / (FloatComplex)NUMBER_OF_SPLITBEAM_CHANNELS;

            for (int i = 0; i < m_RxPulseCompressedSum.Length; i++)
            {
                // −20000 is kept for samples whose amplitude is 1e-10 or less, where the logarithm
                // would run toward minus infinity.
                short power = -20000;
                // The amplitude is divided by √2 before conversion: |sum| = 0.01414 gives 0.01,
                // −40 dB, and code −3401, since the short cast truncates toward zero.
                double powerValue = NMathFunctions.Abs(m_RxPulseCompressedSum[i] / (float)Math.Sqrt(2.0));
                if (powerValue > 1e-10)
                    power = (short)(DBW2EKCONVERSION * (20 * Math.Log10(powerValue)));


                // Angle Single Targets Surface 
                sbyte angle0 = (sbyte)(NMathFunctions.Arg((m_RxPulseCompressedForeStarboard[i] + m_RxPulseCompressedStarboardAft[i]) * NMathFunctions.Conj(m_RxPulseCompressedPortFore[i] + m_RxPulseCompressedAftPort[i]))
                                      * 128 / NMathFunctions.Pi);
                // angle0 above compares the ForeStarboard + StarboardAft half with PortFore +
                // AftPort; angle1 compares PortFore + ForeStarboard with StarboardAft + AftPort.
                // Each phase difference is scaled so one unit is π/128 rad; a difference of π/4
                // gives 32.
                sbyte angle1 = (sbyte)(NMathFunctions.Arg((m_RxPulseCompressedPortFore[i] + m_RxPulseCompressedForeStarboard[i]) * NMathFunctions.Conj(m_RxPulseCompressedStarboardAft[i] + m_RxPulseCompressedAftPort[i]))
                                      * 128 / NMathFunctions.Pi);

                // Format single target surface data for server output
                ushort angle = (ushort)(angle1 * 256 + angle0);
                // The low 16 bits keep the power code's two's-complement bits, the high 16 bits
                // the angle word angle1 × 256 + angle0. Power −1700 (0xF95C) with angle1 = 2 and
                // angle0 = 3 (word 0x0203) packs to 0x0203F95C.
                m_powerAngleData[i] = (power & 0x0000FFFF) | (angle << 16);
            }
        }
        
        /// <summary>
        /// Answers host reads of FrequencyTSData, PowerData and WBTNominalFrequency, setting Result
        /// to ValueRead, ValueUpdated or NotAvailable as below; exceptions are logged.
        /// </summary>
        void WBTChannelProcessing_ParameterAcquisition(object sender, ParameterAcquisitionEventArgs args)
        {
            try
            {
                // FrequencyTSData is computed on demand from the last compressed ping.
                if (args.Name == "FrequencyTSData")
                { 
                    // Holds the data lock, so the compressed vectors and PowerData stay those of one ping.
                    lock (m_powerDataLockObject)
                    if (this.Sweep > 0.0)
                    {
                        // A peak index of 0 or less means no peak has been supplied, so no curve
                        // is computed.
                        if (m_tracePeakSampleIndex > 0)
                        {
                            // The window spans DistanceBeforeTracePeak + DistanceAfterTracePeak in
                            // samples and starts DistanceBeforeTracePeak before the peak. With 0.5
                            // m each side and 0.006 m per sample it covers 166 samples from peak −
                            // 83.
                            int noSamples = (int)((this.DistanceBeforeTracePeak + this.DistanceAfterTracePeak) / m_sampleDistance);
                            int startIndex = (int)m_tracePeakSampleIndex - (int)(this.DistanceBeforeTracePeak / m_sampleDistance);
                            // The window must start after sample 0, fit into one FFT frame and end
                            // inside the compressed ping.
                            if (startIndex > 0 && noSamples < STANDARD_FFT_SIZE && m_RxPulseCompressedSum.Length > (startIndex + noSamples))
                            {
                                // The range end is inclusive, so the slice holds exactly noSamples
                                // samples.
                                Range mainSlice = new Range(startIndex, startIndex + noSamples - 1);

                                // CheckOnePeak runs first, so the FFT work in CheckPhaseStability
                                // is skipped for windows that fail the peak test; both must pass
                                // before the curve is computed.
                                if (CheckOnePeak(noSamples, startIndex) && this.CheckPhaseStability(noSamples, mainSlice, this.AngleSensitivityAthwartship, this.AngleSensitivityAlongship))
                                {
                                    this.CalculateTargetFrequencyResponse(noSamples, mainSlice);
                                    args.Value = m_frequencyTSData.GetValue();
                                    args.Result = ParameterAcquisitionEventArgs.ValueResult.ValueRead;
                                    return;
                                }
                            }
                        }
                        // Failed checks return the previous FrequencyTSData contents marked
                        // NotAvailable.
                        args.Value = m_frequencyTSData.GetValue();
                        args.Result = ParameterAcquisitionEventArgs.ValueResult.NotAvailable; // NotAvailable
                    }
                    else
                    {
                        // Without a positive sweep nothing is computed; the array holds what
                        // UpdateMatchedFilterCoefficients left there, which for CW is Frequency in
                        // both edge entries.
                        args.Value = m_frequencyTSData.GetValue();
                        args.Result = ParameterAcquisitionEventArgs.ValueResult.ValueUpdated;
                    }
                }

                if (args.Name == "PowerData")
                {
                    // Locked so the read does not see a partly written ping.
                    lock (m_powerDataLockObject)
                    {
                        args.Value = m_powerAngleData.GetValue();
                        args.Result = ParameterAcquisitionEventArgs.ValueResult.ValueRead;
                    }
                }

                if (args.Name == "WBTNominalFrequency")
                {
                    // Holds the value from the last replica build: the CW frequency, or the
                    // nominal frequency estimated for the FM band.
                    args.Value = m_NominalFrequency.GetValue();
                    args.Result = ParameterAcquisitionEventArgs.ValueResult.ValueRead;
                }
            }
            catch (Exception e)
            {
                Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogDebugMessage("Exception in ParameterAcquisition: " + e.ToString());
            }
        }

        /// <summary>
        /// Computes target strength at each of MAX_FREQUENCY_SIZE frequencies by dividing the
        /// target spectrum by the replica autocorrelation spectrum at the same bin and adding range
        /// and gain corrections.
        /// </summary>
        private void CalculateTargetFrequencyResponse(int noSamples, Range range)
        {
            // Here we assume that the range contains a single target peak. Therefore choose the target range as a FFT segment. 
            FloatComplexVector targetRange = m_RxPulseCompressedSum[range];

            // Zero pad to 8192 and apply FFT
            targetRange.Append( new FloatComplexVector(STANDARD_FFT_SIZE - noSamples, (FloatComplex)0.0F) );
            // This FFT and the one in CalcFftTxSignalAutoCorrelatedBuffer both use 8192 points, so
            // a bin index means the same frequency in frTarget and m_FFTTxSignalAutoCorrelated.
            FloatComplexForward1DFFT fft = new FloatComplexForward1DFFT(STANDARD_FFT_SIZE);
            fft.FFTInPlace(targetRange);

            // Append same array three times to enable isolated fft sample search with wide margins. No continous z step
            FloatComplexVector frTarget = new FloatComplexVector(targetRange);
            // Three copies let a bin index k up to 3 × 8192 − 1 read the same value as k mod 8192,
            // so frequencies above the compressed signal rate land on the periodic spectrum
            // without wrapping the index.
            frTarget.Append(targetRange);
            frTarget.Append(targetRange);

            // Target range minus half the pulse length in metres; peak index 4000 at 0.006 m per
            // sample, 1500 m/s and a 1 ms pulse give 24 − 0.75 = 23.25 m.
            double baseLineClimbOffset = (int)m_tracePeakSampleIndex * m_sampleDistance - PulseLength * SoundVelocity / 2;
            // Offset for the volume backscattering coefficient used by EK60 to calculate the volume backscattering strength with the presence of a single target at half the beam width 
            double TSOffset = -20.0 * Math.Log10(SoundVelocity / (m_NominalFrequency.Value * 4 * Math.PI)) - 2.0 * Gain;
            // Normally this should be a second order polynomial function including abs and two-way gain
            if (baseLineClimbOffset > 1.0)
                TSOffset += 40 * Math.Log10(baseLineClimbOffset) + 2 * baseLineClimbOffset * AbsorptionCoefficient;

            // TSOffset above is −20·log10(c / (4π f0)) − 2 × Gain, plus 40·log10(r) + 2αr when r
            // exceeds 1 m. For c = 1500, f0 = 120000, Gain 27, r = 20 and α = 0.04 this is 60.05 −
            // 54 + 52.04 + 1.6 ≈ 59.7.
            for (int i = 0; i < MAX_FREQUENCY_SIZE; i++)
            {
                //Find the sample index for target and autocorrelation response without the effect of base line climb resulting from the phase ripple across a specific fft sample interval 
                int index = (int)(m_frequencyArray[i] * STANDARD_FFT_SIZE * m_decimationFactor / SAMPLE_FREQUENCY);

                // The √2 matches the power conversion in CalculatePulseCompressedSplitBeamData.
                // The bin is f × 8192 × decimation / 2 MHz; 120 kHz with decimation 4 gives
                // 1966.08, truncated to 1966.
                double singleTargetValue = 20.0 * Math.Log10(NMathFunctions.Abs(frTarget[index] / ((float)Math.Sqrt(2.0) * m_FFTTxSignalAutoCorrelated[index])));

                // Single target strength in EK_WBT Data value - dual value double(time series data)
                m_frequencyTSData[i + 2] = (float)(singleTargetValue  + TSOffset);
            }
        }

        /// <summary>
        /// Tests the window by three scans over the thresholded powers: past a leading zero run,
        /// through a non-zero run, then through a trailing zero run. Powers come back from the low
        /// 16 bits of m_powerAngleData divided by DBW2EKCONVERSION, giving dB.
        /// </summary>
        private bool CheckOnePeak(int noSamples, int startIndex)
        {
            double[] data = new double[noSamples];
            // The sign-extending Int16 cast restores negative power codes; −3401 gives about −40
            // dB.
            double cornerValue = (Int16)(m_powerAngleData[(int)m_tracePeakSampleIndex] & 0x0000FFFF) / DBW2EKCONVERSION;
            double threshold = cornerValue - this.ThresholdRelativePeakDB;

            for (int i = 0; i < noSamples; i++)
            {
                data[i] = (Int16)(m_powerAngleData[i + startIndex] & 0x0000FFFF) / DBW2EKCONVERSION;

                // Samples below threshold become 0, so the scans below see runs of zero and
                // non-zero values.
                if (data[i] < threshold)
                    data[i] = 0.0;
            }

            // Each scan uses a post-increment, so ii ends one past the sample that stopped it. For
            // [0,5,6,0,0,0] the scans stop at ii = 2, then 4, then reach 6, so the result is true;
            // for [0,5,0,5,0,0] the third scan stops at ii = 4 and the result is false.
            int ii = 0;
            bool flagOnePeak = false;
            //Wait until signal has passed threshold crossings and has reach the next zero value
            while (data[ii++] == 0.0 && ii < noSamples) ;
            // A window of only zeros, or whose first non-zero sample is its last, ends here as
            // false.
            if (ii < noSamples)
            {
                //Check that signal has not crossed threshold back again
                while (data[ii++] != 0.0 && ii < noSamples) ;
                if (ii < noSamples)
                {
                    //finally check that signal has not bounced back above threshold
                    while (data[ii++] == 0.0 && ii < noSamples) ;
                }
                if (ii == noSamples) // All samples that could pass a number of threshold crossings has been exhausted
                    flagOnePeak = true;
            }
            return flagOnePeak;
        }

        /// <summary>
        /// Accepts the window when, after removing a linear phase trend across the band, the
        /// athwartship and then the alongship phase differences between quadrant pairs spread less
        /// than MaxFrequencyPhaseStepDeviation. Each pair sum is zero-padded, transformed with an
        /// 8192-point FFT and tripled as in CalculateTargetFrequencyResponse, so the same bin
        /// indices apply.
        /// </summary>
        private bool CheckPhaseStability(int noSamples, Range range, double angleSensitivityAthwartship, double angleSensitivityAlongship)
        {
            // Athwartship pair: PortFore + AftPort compared with StarboardAft + ForeStarboard.
            FloatComplexVector athInTarget = m_RxPulseCompressedPortFore[range] + m_RxPulseCompressedAftPort[range];

            // ZeroPad
            athInTarget.Append(new FloatComplexVector(STANDARD_FFT_SIZE - noSamples, (FloatComplex)0.0F));

            // FFT 
            FloatComplexForward1DFFT athFwdInTarget = new FloatComplexForward1DFFT(STANDARD_FFT_SIZE);
            athFwdInTarget.FFTInPlace(athInTarget);
            
            // Append same array three times to enable isolated fft sample search with wide margins. No continous z step
           FloatComplexVector athInTargetClimbZ = new FloatComplexVector(athInTarget);
           athInTargetClimbZ.Append(athInTarget);
           athInTargetClimbZ.Append(athInTarget);

            // Extract Steering angle in Athwartship (Note that array steering starts with Fore element which is the second pair of athwartship elements
            FloatComplexVector athInSte = m_RxPulseCompressedStarboardAft[range] + m_RxPulseCompressedForeStarboard[range];

            // ZeroPad
            athInSte.Append(new FloatComplexVector(STANDARD_FFT_SIZE - noSamples, (FloatComplex)0.0F));

            // FFT
            FloatComplexForward1DFFT athFwdInSte = new FloatComplexForward1DFFT(STANDARD_FFT_SIZE);
            athFwdInSte.FFTInPlace(athInSte);
            
            // Append same array three times to enable isolated fft sample search with wide margins. No continous z step
            FloatComplexVector athInSteClimbZ = new FloatComplexVector(athInSte);
            athInSteClimbZ.Append(athInSte);
            athInSteClimbZ.Append(athInSte);

            // Calculate phase over the two way beam width
            sbyte[] athPhase = new sbyte[MAX_FREQUENCY_SIZE];
            for (int j = 0; j < MAX_FREQUENCY_SIZE; j++)
            {
                int index = (int)(m_frequencyArray[j] * STANDARD_FFT_SIZE * m_decimationFactor / SAMPLE_FREQUENCY);
                // Bins at or beyond 8192 keep their zero initial phase in athPhase.
                if (index < athInSte.Length)
                    athPhase[j] = (sbyte)(NMathFunctions.Arg(athInSteClimbZ[index] * NMathFunctions.Conj(athInTargetClimbZ[index])) * 128 / NMathFunctions.Pi);
            }

            // Only entries 250 to 749, the middle half of the 1000 frequencies, are detrended and
            // measured.
            LinearRegressionAndPhaseAdjustment(ref athPhase, ref m_frequencyArray, 250, 500);
            // Phase units are π/128 rad, so × 180/128 gives degrees, and dividing by the angle
            // sensitivity turns that into an angle spread; 4 units at sensitivity 20 give 4 × 180
            // / 128 / 20 ≈ 0.28.
            double stdDev = StandardDeviationPhase(ref athPhase, 250, 500) * 180.0 / (128.0 * angleSensitivityAthwartship);

            // The alongship pair is checked only once the athwartship spread is below the limit.
            if (stdDev < this.MaxFrequencyPhaseStepDeviation)
            {
                // Calculate the along phase ripple in target and check that it is also eough
                double stdDev2;
                // Alongship pair: PortFore + ForeStarboard compared with AftPort + StarboardAft.
                FloatComplexVector alongInTarget = m_RxPulseCompressedPortFore[range] + m_RxPulseCompressedForeStarboard[range];

                // ZeroPad
                alongInTarget.Append(new FloatComplexVector(STANDARD_FFT_SIZE - noSamples, (FloatComplex)0.0F));

                // FFT
                FloatComplexForward1DFFT alongFwdInTarget = new FloatComplexForward1DFFT(STANDARD_FFT_SIZE);
                alongFwdInTarget.FFTInPlace(alongInTarget);

                // Append same array three times to enable isolated fft sample search with wide margins. No continous z step
                FloatComplexVector alongInTargetClimbZ = new FloatComplexVector(alongInTarget);
                alongInTargetClimbZ.Append(alongInTarget);
                alongInTargetClimbZ.Append(alongInTarget);

                // Steering in single target - Note that array steering starts with Fore element which is the second pair of athwartship elements
                FloatComplexVector alongInSte = m_RxPulseCompressedAftPort[range] + m_RxPulseCompressedStarboardAft[range];

                // ZeroPad
                alongInSte.Append(new FloatComplexVector(STANDARD_FFT_SIZE - noSamples, (FloatComplex)0.0F));

                // FFT
                FloatComplexForward1DFFT alongFwdInSte = new FloatComplexForward1DFFT(STANDARD_FFT_SIZE);
                alongFwdInSte.FFTInPlace(alongInSte);

                // Append same array three times to enable isolated fft sample search with wide margins. No continous z step
                FloatComplexVector alongInSteClimbZ = new FloatComplexVector(alongInSte);
                alongInSteClimbZ.Append(alongInSte);
                alongInSteClimbZ.Append(alongInSte);

                // Calculate phase over the two way beam width                
                sbyte[] alongPhase = new sbyte[MAX_FREQUENCY_SIZE];
                for (int j = 0; j < MAX_FREQUENCY_SIZE; j++)
                {
                    int index = (int)(m_frequencyArray[j] * STANDARD_FFT_SIZE * m_decimationFactor / SAMPLE_FREQUENCY);
                    alongPhase[j] = (sbyte)(NMathFunctions.Arg(alongInTargetClimbZ[index] * NMathFunctions.Conj(alongInSteClimbZ[index])) * 128 / NMathFunctions.Pi);
                }
                LinearRegressionAndPhaseAdjustment(ref alongPhase, ref m_frequencyArray, 250, 500);
                stdDev2 = StandardDeviationPhase(ref alongPhase, 250, 500) * 180.0 / (128.0 * angleSensitivityAlongship);
                if (stdDev2 < this.MaxFrequencyPhaseStepDeviation)
                    return true;
            }
            // Reached when either spread is at or above the limit.
            return false;
        }
        
        /// <summary>
        /// Handles host writes; only ChannelIdLong is acted on. A non-empty id binds every proxy,
        /// subscribes the set and then opens the sample stream; exceptions are logged.
        /// </summary>
        private void WBTChannelProcessing_ParameterChanging(object sender, ParameterChangingEventArgs args)
        {
            try
            {
                // Handle all parameters that can arrive from server
                // Channel id must be set before the data subscription is started
                // Note that data subscription will be started several times without channel id. This means that we cannot go into the started state before a proper channel id has been assigned
                if (args.Name == "ChannelIdLong")
                {
                    // An empty id is stored and nothing else happens.
                    m_channelID = (string)args.Value;
                    if (m_channelID.Length > 0)
                    {
                        // Each proxy follows the same steps: Initialize with its path and add it
                        // to the set, attach its change handler, set Path, then PollValue. Channel
                        // values live under TransceiverMgr/<id>/, processing settings under
                        // ProcessingMgr/.
                        string path = "TransceiverMgr/" + m_channelID + "/SampleInterval";
                        m_parameterSet.Add(sampleInterval.Initialize(path));
                        sampleInterval.ValueChangeEvent += this.SampleIntervalChanged;
                        sampleInterval.Path = path;
                        sampleInterval.PollValue();

                        path = "TransceiverMgr/" + m_channelID + "/Frequency";
                        m_parameterSet.Add(frequency.Initialize(path));
                        frequency.ValueChangeEvent += this.FrequencyChanged;
                        frequency.Path = path;
                        frequency.PollValue();

                        path = "TransceiverMgr/" + m_channelID + "/Sweep";
                        m_parameterSet.Add(sweep.Initialize(path));
                        sweep.ValueChangeEvent += this.SweepChanged;
                        sweep.Path = path;
                        sweep.PollValue();                        
                        // After the poll Sweep is set to −1; UpdateMatchedFilterCoefficients
                        // builds nothing while Sweep is negative, so a replica follows only once a
                        // later SweepChanged delivers 0 or more.
                        sweep.SetValue(-1.0);

                        path = "TransceiverMgr/" + m_channelID + "/Slope";
                        m_parameterSet.Add(slope.Initialize(path));
                        slope.ValueChangeEvent += this.SlopeChanged;
                        slope.Path = path;
                        slope.PollValue();

                        path = "TransceiverMgr/" + m_channelID + "/TransmitPower";
                        m_parameterSet.Add(transmitPower.Initialize(path));
                        transmitPower.ValueChangeEvent += this.TransmitPowerChanged;
                        transmitPower.Path = path;
                        transmitPower.PollValue();

                        path = "TransceiverMgr/" + m_channelID + "/Gain";
                        m_parameterSet.Add(gain.Initialize(path));
                        gain.ValueChangeEvent += this.GainChanged;
                        gain.Path = path;
                        gain.PollValue();

                        path = "TransceiverMgr/" + m_channelID + "/SoundVelocity";
                        m_parameterSet.Add(soundVelocity.Initialize(path));
                        soundVelocity.ValueChangeEvent += this.SoundVelocityChanged;
                        soundVelocity.Path = path;
                        soundVelocity.PollValue();

                        path = "TransceiverMgr/" + m_channelID + "/AbsorptionCoefficient";
                        m_parameterSet.Add(absorptionCoefficient.Initialize(path));
                        absorptionCoefficient.ValueChangeEvent += this.AbsorptionCoefficientChanged;
                        absorptionCoefficient.Path = path;
                        absorptionCoefficient.PollValue();

                        path = "TransceiverMgr/" + m_channelID + "/AngleSensitivityAthwartship";
                        m_parameterSet.Add(angleSensitivityAthwartship.Initialize(path));
                        angleSensitivityAthwartship.ValueChangeEvent += this.AngleSensitivityAthwartshipChanged;
                        angleSensitivityAthwartship.Path = path;
                        angleSensitivityAthwartship.PollValue();

                        path = "TransceiverMgr/" + m_channelID + "/AngleSensitivityAlongship";
                        m_parameterSet.Add(angleSensitivityAlongship.Initialize(path));
                        angleSensitivityAlongship.ValueChangeEvent += this.AngleSensitivityAlongshipChanged;
                        angleSensitivityAlongship.Path = path;
                        angleSensitivityAlongship.PollValue();

                        path = "TransceiverMgr/" + m_channelID + "/PulseLength";
                        m_parameterSet.Add(pulseLength.Initialize(path));
                        pulseLength.ValueChangeEvent += this.PulseLengthChanged;
                        pulseLength.Path = path;
                        pulseLength.PollValue();


                        m_parameterSet.Add(maxFrequencyPhaseStepDeviation.Initialize("ProcessingMgr/WBTMaxFrequencyPhaseStepDeviation"));
                        maxFrequencyPhaseStepDeviation.ValueChangeEvent += this.MaxFrequencyPhaseStepDeviationChanged;
                        maxFrequencyPhaseStepDeviation.Path = "ProcessingMgr/WBTMaxFrequencyPhaseStepDeviation";
                        maxFrequencyPhaseStepDeviation.PollValue();

                        m_parameterSet.Add(wbtCwMatchFilter.Initialize("ProcessingMgr/WBTCwMatchFilter"));
                        wbtCwMatchFilter.ValueChangeEvent += this.WBTCwMatchFilterChanged;
                        wbtCwMatchFilter.Path = "ProcessingMgr/WBTCwMatchFilter";
                        wbtCwMatchFilter.PollValue();

                        m_parameterSet.Add(distanceBeforeTracePeak.Initialize("ProcessingMgr/WBTDistanceBeforeTracePeak"));
                        distanceBeforeTracePeak.ValueChangeEvent += this.DistanceBeforeTracePeakChanged;
                        distanceBeforeTracePeak.Path = "ProcessingMgr/WBTDistanceBeforeTracePeak";
                        distanceBeforeTracePeak.PollValue();

                        m_parameterSet.Add(distanceAfterTracePeak.Initialize("ProcessingMgr/WBTDistanceAfterTracePeak"));
                        distanceAfterTracePeak.ValueChangeEvent += this.DistanceAfterTracePeakChanged;
                        distanceAfterTracePeak.Path = "ProcessingMgr/WBTDistanceAfterTracePeak";
                        distanceAfterTracePeak.PollValue();

                        m_parameterSet.Add(thresholdRelativePeakDB.Initialize("ProcessingMgr/WBTThresholdRelativePeakDB"));
                        thresholdRelativePeakDB.ValueChangeEvent += this.ThresholdRelativePeakDBChanged;
                        thresholdRelativePeakDB.Path = "ProcessingMgr/WBTThresholdRelativePeakDB";
                        thresholdRelativePeakDB.PollValue();

                        // Subscribe is called only after every proxy has been added to the set.
                        m_parameterSet.Subscribe(m_serverApplicationPrefix);

                        // The sample stream is opened last, after the parameters that compression
                        // reads are bound.
                        ComplexSampleDataSubscription();
                    }
                }
            }
            catch (Exception e)
            {
                Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogDebugMessage("Exception in ParameterChanging: " + e.ToString());
            }
        }

        //-----------------------------------------------------------------
        // SampleInterval functions
        public void SampleIntervalChanged(object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            // A null value leaves the stored interval unchanged; otherwise it goes into the proxy
            // and the replica is rebuilt. m_sampleDistance, taken once from the first ping, is not
            // recomputed here.
            if (args.parameterValue != null)
            {
                this.SampleInterval = (double)args.parameterValue;
                UpdateMatchedFilterCoefficients();
            }
        }

        /// <summary>
        /// Each getter returns its proxy's current value and each setter stores into it; the
        /// properties below follow the same pattern.
        /// </summary>
        public double SampleInterval
        {
            get { return sampleInterval.GetValue(); }
            set { sampleInterval.SetValue(value); }
        }

        //-----------------------------------------------------------------
        // Frequency functions
        public void FrequencyChanged(object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            // Rebuilds the replica, since both the FM band start and the CW frequency come from
            // Frequency.
            if (args.parameterValue != null)
            {
                this.Frequency = (double)args.parameterValue;
                UpdateMatchedFilterCoefficients();
            }
        }

        public double Frequency
        {
            get { return frequency.GetValue(); }
            set { frequency.SetValue(value); }
        }

        //-----------------------------------------------------------------
        // Sweep functions
        public void SweepChanged(object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            // Sweep selects FM (above 0), CW (0) or no replica (below 0) in
            // UpdateMatchedFilterCoefficients and BuildRXFilterArray.
            if (args.parameterValue != null)
            {
                this.Sweep = (double)args.parameterValue;
                UpdateMatchedFilterCoefficients();
            }
        }

        public double Sweep
        {
            get { return sweep.GetValue(); }
            set { sweep.SetValue(value); }
        }

        //----------------------------------------------------------------- 
        // Slope functions
        public void SlopeChanged(object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            // Slope × 100 is passed to the replica generator, so a change rebuilds the replica.
            if (args.parameterValue != null)
            {
                this.Slope = (double)args.parameterValue;
                UpdateMatchedFilterCoefficients();
            }
        }

        public double Slope
        {
            get { return slope.GetValue(); }
            set { slope.SetValue(value); }
        }

        //-----------------------------------------------------------------
        // TransmitPower functions
        public void TransmitPowerChanged(object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            // Transmit power scales the replica amplitude, and a zero value blocks the rebuild.
            if (args.parameterValue != null)
            {
                this.TransmitPower = (double)args.parameterValue;
                UpdateMatchedFilterCoefficients();
            }
        }

        public double TransmitPower
        {
            get { return transmitPower.GetValue(); }
            set { transmitPower.SetValue(value); }
        }

        //-----------------------------------------------------------------
        // Gain functions
        public void GainChanged(object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            // Gain enters FrequencyTSData as −2 × Gain when the curve is computed; the replica is
            // rebuilt as well.
            if (args.parameterValue != null)
            {
                this.Gain = (double)args.parameterValue;
                UpdateMatchedFilterCoefficients();
            }
        }

        public double Gain
        {
            get { return gain.GetValue(); }
            set { gain.SetValue(value); }
        }

        //----------------------------------------------------------------- 
        // SoundVelocity functions
        public void SoundVelocityChanged(object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            // Stored only; it is read when FrequencyTSData is computed, and m_sampleDistance keeps
            // the first ping's value.
            if (args.parameterValue != null)
            {
                this.SoundVelocity = (double)args.parameterValue;
            }
        }

        public double SoundVelocity
        {
            get { return soundVelocity.GetValue(); }
            set { soundVelocity.SetValue(value); }
        }

        //-----------------------------------------------------------------
        // Absorption functions
        public void AbsorptionCoefficientChanged(object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            // Read in the 2αr term when FrequencyTSData is computed, so no rebuild is needed.
            if (args.parameterValue != null)
            {
                this.AbsorptionCoefficient = (double)args.parameterValue;
            }
        }

        public double AbsorptionCoefficient
        {
            get { return absorptionCoefficient.GetValue(); }
            set { absorptionCoefficient.SetValue(value); }
        }

        //-----------------------------------------------------------------
        // AngleSensitivityAthwartship functions
        public void AngleSensitivityAthwartshipChanged(object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            // Read by CheckPhaseStability when the curve is requested.
            if (args.parameterValue != null)
            {
                this.AngleSensitivityAthwartship = (double)args.parameterValue;
            }
        }

        public double AngleSensitivityAthwartship
        {
            get { return angleSensitivityAthwartship.GetValue(); }
            set { angleSensitivityAthwartship.SetValue(value); }
        }
        
        //-----------------------------------------------------------------
        // AngleSensitivityAlongship functions
        public void AngleSensitivityAlongshipChanged(object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            if (args.parameterValue != null)
            {
                this.AngleSensitivityAlongship = (double)args.parameterValue;
            }
        }

        public double AngleSensitivityAlongship
        {
            get { return angleSensitivityAlongship.GetValue(); }
            set { angleSensitivityAlongship.SetValue(value); }
        }

        //-----------------------------------------------------------------
        // PulseLength functions
        public void PulseLengthChanged(object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            // Pulse length sets the FM bandwidth, Sweep × PulseLength, and the half-pulse range
            // offset in the TS calculation.
            if (args.parameterValue != null)
            {
                this.PulseLength = (double)args.parameterValue;
                UpdateMatchedFilterCoefficients();
            }
        }

        public double PulseLength
        {
            get { return pulseLength.GetValue(); }
            set { pulseLength.SetValue(value); }
        }

        //-----------------------------------------------------------------
        // MaxFrequencyPhaseStepDeviation functions
        public void MaxFrequencyPhaseStepDeviationChanged(object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            // Limit applied to both phase spreads in CheckPhaseStability.
            if (args.parameterValue != null)
            {
                this.MaxFrequencyPhaseStepDeviation = (double)args.parameterValue;
            }
        }
        public double MaxFrequencyPhaseStepDeviation
        {
            get { return maxFrequencyPhaseStepDeviation.GetValue(); }
            set { maxFrequencyPhaseStepDeviation.SetValue(value); }
        }

        //-----------------------------------------------------------------
        // WBTCwMatchFilter functions
        public void WBTCwMatchFilterChanged(object sender, IntParameterProxy.ValueChangeEventArgs args)
        {
            // Read in NotifyDataChanged: with Sweep 0 and this 0, PowerData is emptied.
            if (args.parameterValue != null)
            {
                this.WBTCwMatchFilter = (int)args.parameterValue;
            }
        }
        public int WBTCwMatchFilter
        {
            get { return wbtCwMatchFilter.GetValue(); }
            set { wbtCwMatchFilter.SetValue(value); }
        }

        //-----------------------------------------------------------------
        // DistanceBeforeTracePeak functions
        public void DistanceBeforeTracePeakChanged(object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            // Rebuilds the replica because the autocorrelation window in
            // CalcFftTxSignalAutoCorrelatedBuffer uses this distance.
            if (args.parameterValue != null)
            {
                this.DistanceBeforeTracePeak = (double)args.parameterValue;
                UpdateMatchedFilterCoefficients();
            }
        }
        public double DistanceBeforeTracePeak
        {
            get { return distanceBeforeTracePeak.GetValue(); }
            set { distanceBeforeTracePeak.SetValue(value); }
        }

        //-----------------------------------------------------------------
        // DistanceAfterTracePeak functions
        public void DistanceAfterTracePeakChanged(object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            // Rebuilds for the same reason: the autocorrelation window length includes this
            // distance.
            if (args.parameterValue != null)
            {
                this.DistanceAfterTracePeak = (double)args.parameterValue;
                UpdateMatchedFilterCoefficients();
            }
        }
        public double DistanceAfterTracePeak
        {
            get { return distanceAfterTracePeak.GetValue(); }
            set { distanceAfterTracePeak.SetValue(value); }
        }

        //-----------------------------------------------------------------
        // ThresholdRelativePeakDB functions
        public void ThresholdRelativePeakDBChanged(object sender, DoubleParameterProxy.ValueChangeEventArgs args)
        {
            // Read by CheckOnePeak; a larger value lowers the threshold below the peak power and
            // widens what counts as the peak.
            if (args.parameterValue != null)
            {
                this.ThresholdRelativePeakDB = (double)args.parameterValue;
            }
        }
        public double ThresholdRelativePeakDB
        {
            get { return thresholdRelativePeakDB.GetValue(); }
            set { thresholdRelativePeakDB.SetValue(value); }
        }

        /// <summary>
        /// Reloads m_RxFilter from file for the current Sweep: an FM filter above 0, a CW filter at
        /// 0, nothing when negative. Errors are logged and leave m_RxFilter empty.
        /// </summary>
        private void BuildRXFilterArray()
        {
            try
            {
                string Path = "\\None";
                // Cleared first so a failed load never leaves the previous filter in place.
                m_RxFilter.ResizeAndClear(0);
                if (this.Sweep > 0.0)
                {
                    if (m_channelID.Length > 0)
                    {
                        // Convert Channel name to RXFilter file name
                        string[] channelIdParts = m_channelID.Split(' ');
                        // The third space-separated field of the channel id names the filter
                        // folder; an id with fewer than three fields throws and is logged.
                        string caseNo = channelIdParts[2];

                        // Work around where we can accept just the last part of the ip-address for CASEno(SubChannel)                        
                        string[] parts = caseNo.Split('.');
                        // A field without dots is replaced by a fixed folder name chosen by the
                        // second field; values other than the four handled fall back to the 120
                        // one, as the comment below says.
                        if (parts.Length == 1)
                        {
                            if (channelIdParts[1] == "120")
                                caseNo = "192.168.1.40";
                            else if (channelIdParts[1] == "200")
                                caseNo = "192.168.1.41";
                            else if (channelIdParts[1] == "70")
                                caseNo = "192.168.1.42";
                            else if (channelIdParts[1] == "330")
                                caseNo = "192.168.1.43";
                            else
                                caseNo = "192.168.1.40"; // Force a 120kHz configuration on other frequencies
                        }
                        // The case-specific file is tried first; when it is absent the shared file
                        // under the application root is used.
                        Path = System.IO.Path.Combine(m_applicationDataFolder, "Rxfilters", caseNo, "rx0filter.txt");

                        // We check if an factory calibrated rxFilter exist. If not, we set it to the default WBT rxFilter for FM sweep 
                        if (!System.IO.File.Exists(Path))
                            Path = System.IO.Path.GetFullPath(System.IO.Path.Combine(Lornevia.CommonAndInterfaces.Utility.ApplicationProperties.ApplicationRootPath, "WBT Complex", "rxfilter.txt"));
                    }
                    // With an empty channel id Path keeps its initial placeholder value.
                    if (System.IO.File.Exists(Path))
                    {
                        FloatComplexVector lagRxFilter = new FloatComplexVector(this.GetRxFilterFM(Path));
                        if (lagRxFilter.Length > 0)
                        {
                            // The FM filter is mirrored: lead is the conjugated reverse without
                            // its last element, lag[0], so lag [a, b, c] gives [c*, b*, a, b, c],
                            // 2n − 1 taps centred on a.
                            FloatComplexVector leadRxFilter = new FloatComplexVector(lagRxFilter.Reverse());
                            leadRxFilter = NMathFunctions.Conj(leadRxFilter);
                            leadRxFilter.Resize(leadRxFilter.Length - 1);
                            m_RxFilter.Append(leadRxFilter);
                            m_RxFilter.Append(lagRxFilter);
                        }
                    }
                    // Logged when the file is absent or yielded no taps.
                    if (!System.IO.File.Exists(Path) || m_RxFilter.Length == 0)
                        MsgLog.LogErrorMessage("Missing rxFilter for FM sweep pulse");
                }
                else if (this.Sweep == 0.0)
                {
                    if (m_channelID.Length > 0)
                    {
                        // Convert Channel name to RXFilter file name
                        string[] channelIdParts = m_channelID.Split(' ');
                        string caseNo = channelIdParts[2];
                        string[] parts = caseNo.Split('.');
                        // A third field without dots sets the "OldFormat" marker, which skips the
                        // CW file, so m_RxFilter stays empty and no error is logged.
                        Path = "OldFormat";
                        if (parts.Length != 1)
                            Path = System.IO.Path.Combine(m_applicationDataFolder, "Rxfilters", caseNo, "rxCWfilter.txt");
                    }
                    if (Path != "OldFormat")
                    {
                        if (System.IO.File.Exists(Path))
                        {
                            // CW taps are used unmirrored.
                            FloatComplexVector rxFilter = new FloatComplexVector(this.GetRxFilterCW(Path));
                            if (rxFilter.Length > 0)
                                m_RxFilter.Append(rxFilter);
                        }
                        if (!System.IO.File.Exists(Path) || m_RxFilter.Length == 0)
                            MsgLog.LogErrorMessage("Missing rxFilter for CW pulse");
                    }
                }
            }
            catch (Exception e)
            {
                MsgLog.LogDebugMessage(e.ToString());
            }
        }

        /// <summary>
        /// Reads an FM filter file: the first line is the scale divisor, each later line one
        /// hex-coded complex tap. Parse errors are not caught here and reach the handler in
        /// BuildRXFilterArray.
        /// </summary>
        private FloatComplexVector GetRxFilterFM(string fileName)
        {
            FloatComplexVector rxFilter = new FloatComplexVector();

            using (StreamReader file = new StreamReader(fileName))
            {
                string line;
                double maxValue = 0.0;
                if ((line = file.ReadLine()) != null)
                {
                    maxValue = Convert.ToDouble(line, formatProvider);
                    while ((line = file.ReadLine()) != null)
                    {
                        // Lines shorter than 6 characters are skipped. The last 4 characters hold
                        // the real part and the characters from index 2 up to them the imaginary
                        // part, both as 16-bit hex; the first two characters are not read. A
                        // 6-character line has no imaginary digits and gets 0.
                        if (line.Length >= 6)
                        {
                            // Int16 hex parsing keeps the sign: "FFFF" is −1 and "0100" is 256, so
                            // with a scale of 256 they give −0.00390625 and 1.0.
                            double re = Int16.Parse(line.Substring(line.Length - 4, 4), System.Globalization.NumberStyles.HexNumber) / maxValue;
                            double im;
                            if (line.Length > 6)
                                im = Int16.Parse(line.Substring(2, line.Length - 6), System.Globalization.NumberStyles.HexNumber) / maxValue;
                            else
                                im = 0.0;
                            rxFilter.Append(new FloatComplex(re, im));
                        }
                    }
                }
            }
            return rxFilter;
        }

        /// <summary>
        /// Reads a CW filter file: the fourth space-separated field of the first line is the scale,
        /// each later line a decimal real and imaginary part split at the first space. Errors are
        /// logged and the taps read so far are returned.
        /// </summary>
        private FloatComplexVector GetRxFilterCW(string fileName)
        {
            FloatComplexVector rxFilter = new FloatComplexVector();
            try
            {
                using (StreamReader file = new StreamReader(fileName))
                {
                    string line;
                    if ((line = file.ReadLine()) != null)
                    {
                        string [] parts = line.Trim().Split(' ');
                        // A header with fewer than four fields throws here, and the empty vector
                        // is returned.
                        double maxValue = Convert.ToDouble(parts[3], formatProvider);                    
                        while ((line = file.ReadLine()) != null)
                        {
                            string lineString = line.Trim();
                            int spacePos = lineString.IndexOf(' ');
                            // Lines without a space after a non-empty first token are skipped;
                            // "0.5 -0.25" with scale 2 gives 0.25 − 0.125i.
                            if (spacePos > 0)
                            {
                                double re = Convert.ToDouble(lineString.Substring(0, spacePos), formatProvider) / maxValue;
                                double im = Convert.ToDouble(lineString.Substring(spacePos, lineString.Length - spacePos).Trim(), formatProvider) / maxValue;
                                rxFilter.Append(new FloatComplex(re, im));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MsgLog.LogDebugMessage(e.ToString());
            }
            return rxFilter;
        }

        /// <summary>
        /// Rebuilds the receive filter and replica and, for FM, the autocorrelation spectrum,
        /// frequency grid and nominal frequency. It acts only when the sweep is not negative, the
        /// sample distance is known, and power, frequency, pulse length, sound velocity and sample
        /// interval are all non-zero. Errors are logged.
        /// </summary>
        private void UpdateMatchedFilterCoefficients()
        {
            try
            {
                // Holds the data lock, so no ping is compressed or read against a half-built replica.
                lock (m_powerDataLockObject)
                if (this.Sweep >= 0.0 && m_sampleDistance > 0 && this.TransmitPower != 0.0 && this.Frequency != 0.0 && this.PulseLength != 0.0 && this.SoundVelocity != 0.0 && this.SampleInterval != 0.0)
                {
                    // The filter is loaded first because GetTxSignal convolves with it and takes
                    // the decimation factor from its length.
                    this.BuildRXFilterArray();
                    if (this.Sweep > 0.0)
                    {
                        // GetTxSignal sets m_TxSignal, m_bandWidth and m_decimationFactor before
                        // the autocorrelation is built from its result.
                        FloatComplexVector emulatedTXSignal = GetTxSignal();
                        this.CalcFftTxSignalAutoCorrelatedBuffer(emulatedTXSignal);
                        // The conjugate reverse comes from the decimated m_TxSignal, so pings are
                        // compressed with the same resampled replica whose autocorrelation was
                        // just transformed.
                        m_TxSignalConjReverse = NMathFunctions.Conj(m_TxSignal.Reverse());

                        // 1001 points: Frequency 90 kHz with an 80 kHz band gives 90000, 90080, …,
                        // 170000 Hz.
                        for (int i = 0; i <= MAX_FREQUENCY_SIZE; i++)
                            m_frequencyArray[i] = (float)(this.Frequency + i * (m_bandWidth / MAX_FREQUENCY_SIZE));
                        m_frequencyTSData[0] = m_frequencyArray[0];
                        m_frequencyTSData[1] = m_frequencyArray[MAX_FREQUENCY_SIZE];
                        // For 90–170 kHz only 120 kHz lies inside the band, so the nominal
                        // frequency becomes 120000.
                        m_NominalFrequency.Value = EstimateNominalFrequency(m_frequencyTSData[0], m_frequencyTSData[1]);
                    }
                    else
                    {
                        // CW: the replica is the receive filter scaled by the transmit amplitude;
                        // the frequency grid and autocorrelation spectrum are left as they were.
                        FloatComplex transmitAmplitude = new FloatComplex((float)Math.Sqrt(this.TransmitPower * TRANSDUCER_IMPEDANCE / 2.0));
                        m_frequencyTSData[0] = (float)this.Frequency;
                        m_frequencyTSData[1] = (float)this.Frequency;
                        m_NominalFrequency.Value = this.Frequency;

                        // With no CW filter loaded the previous replica stays in use.
                        if (m_RxFilter.Length > 0)
                        {
                            m_TxSignal = m_RxFilter * transmitAmplitude;
                            m_TxSignalConjReverse = NMathFunctions.Conj(m_TxSignal.Reverse());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MsgLog.LogDebugMessage(e.ToString());
            }
        }

        /// <summary>
        /// Builds the FM replica: emulated coefficients, their imaginary part scaled to peak 1,
        /// convolved with the receive filter, decimated and scaled by the transmit amplitude. The
        /// result is stored in m_TxSignal and returned as a new vector.
        /// </summary>
        private FloatComplexVector GetTxSignal()
        {
            // Sweep 8e7 with PulseLength 0.001 gives a band of 80000.
            m_bandWidth = this.Sweep * this.PulseLength;
            ReplicaGenerator generator = new ReplicaGenerator();

            // Used normalized TX signal as rxFilter is normalized
            FloatComplexVector emulatedFilterCoeffs = generator.GetEmulatedFilterCoefficients((float)this.Frequency, (float)m_bandWidth, (float)PulseLength, (float)(Slope * 1.0e2));
            FloatVector imaginaryPart = NMathFunctions.Imag(emulatedFilterCoeffs);
            // The imaginary part is divided by its largest value, so its peak becomes 1 before it
            // is turned back into a complex vector.
            FloatComplexVector originalFilterCoefficients = (FloatComplexVector)(imaginaryPart / imaginaryPart[NMathFunctions.MaxIndex(imaginaryPart)]);

            // Recalculate samples using the 2MHz rxfilter.file
            FloatComplexVector resampledTxSignal = new FloatComplexVector(originalFilterCoefficients.Length + m_RxFilter.Length - 1);
            FloatComplex1DConvolution convolution = new FloatComplex1DConvolution(m_RxFilter, originalFilterCoefficients.Length);
            // The output was sized to coefficients + filter taps − 1. The factor below is
            // (m_RxFilter.Length + 1) / 4: a 15-tap mirrored filter gives 4, and a 103-sample
            // result then keeps indices 0, 4, …, 100, that is 26 samples.
            convolution.Convolve(originalFilterCoefficients, ref resampledTxSignal);

            // Decimate to 500kHz to be conform with the TxSignal used in the RxSignalClimbZ:convolution
            m_decimationFactor = (m_RxFilter.Length + 1) / 4;
            // Takes every m_decimationFactor-th sample starting at 0. The count rounds up to
            // cover the last partial stride.
            Slice transmitSlice = new Slice(0, (resampledTxSignal.Length - 1) / m_decimationFactor + 1, m_decimationFactor);
            // Same amplitude rule as the CW replica, sqrt(P × 75 / 2).
            FloatComplex transmitAmplitude = new FloatComplex((float)Math.Sqrt(this.TransmitPower * TRANSDUCER_IMPEDANCE / 2.0));
            m_TxSignal = resampledTxSignal[transmitSlice] * transmitAmplitude;

            return(new FloatComplexVector(m_TxSignal));
        }
        
        /// <summary>
        /// Builds the reference spectrum the target spectrum is divided by: the normalised replica
        /// autocorrelation, windowed like the target, zero-padded to 8192, transformed and stored
        /// three times.
        /// </summary>
        private void CalcFftTxSignalAutoCorrelatedBuffer(FloatComplexVector TxSignal)
        {
            // Calculate the autocorrelation function of the transmit sequence in 
            // a range around the peak to increase efficient.

            // Calculate the autocorrelation of the TX signal
            FloatComplex1DConvolution convolution = new FloatComplex1DConvolution(TxSignal, TxSignal.Length);
            float normValueTx = (TxSignal.TwoNorm() * TxSignal.TwoNorm());
            // Dividing by the squared norm makes the zero-lag peak equal 1.
            FloatComplexVector autocorrelatedTxSignal = convolution.Convolve(NMathFunctions.Conj(TxSignal.Reverse())) / (FloatComplex)normValueTx;

            // Extract range to work with and zerofill for odd convolution 
            // If transmitSignal has odd number of samples then the autocorrelation function is not centered correctly
            int noSamples = (int)((this.DistanceBeforeTracePeak + this.DistanceAfterTracePeak) / m_sampleDistance);
            // The window sits around the middle, where zero lag falls, using the same before and
            // after distances as the target window. Length 51, 20 samples and 10 before give start
            // 25 − 10 = 15 and range 15–34.
            int startIndex = autocorrelatedTxSignal.Length / 2 - (int)(this.DistanceBeforeTracePeak / m_sampleDistance);
            Range mainSlice;
            // A window starting at or before 0 takes the whole autocorrelation; one running past
            // the end is cut at the last sample.
            if (startIndex <= 0)
                mainSlice = new Range(0, autocorrelatedTxSignal.Length - 1);
            else if (startIndex + noSamples > autocorrelatedTxSignal.Length)
                mainSlice = new Range(startIndex, autocorrelatedTxSignal.Length - 1);
            else
                mainSlice = new Range(startIndex, startIndex + noSamples - 1);
            
            FloatComplexVector autocorrelationSegment = autocorrelatedTxSignal[mainSlice];
            // Zero-padding fills the segment up to the FFT length.
            autocorrelationSegment.Append(new FloatComplexVector(STANDARD_FFT_SIZE - autocorrelationSegment.Length, 0.0F));

            FloatComplexForward1DFFT fft = new FloatComplexForward1DFFT(STANDARD_FFT_SIZE);
            fft.FFTInPlace(autocorrelationSegment);
            
            // Append same array three times to enable isolated fft sample search with wide margins. No continous z step        
            m_FFTTxSignalAutoCorrelated.ResizeAndClear(0);
            // Tripled like frTarget so one bin index reads both spectra.
            m_FFTTxSignalAutoCorrelated.Append(autocorrelationSegment);
            m_FFTTxSignalAutoCorrelated.Append(autocorrelationSegment);
            m_FFTTxSignalAutoCorrelated.Append(autocorrelationSegment);
        }

        /// <summary>
        /// Fits a least-squares line of phase against frequency over no entries from index, then
        /// subtracts slope × (frequency − centre frequency), leaving the phase at the centre entry
        /// unchanged. The frequency array is only read.
        /// </summary>
        private static void LinearRegressionAndPhaseAdjustment(ref sbyte[] angle_buffer, ref float[] frequency_buffer, ushort index, int no)
        {
            {
                double x, y;
                Double sx = 0.0, sy = 0.0, sxy = 0.0, sx2 = 0.0;
                for (int i = 0; i < no; i++)
                {
                    x = frequency_buffer[i + index];
                    y = angle_buffer[i + index];
                    sx = sx + x;
                    sy = sy + y;
                    sxy = sxy + x * y;
                    sx2 = sx2 + x * x;
                }

                // Slope m = (n·Σxy − Σx·Σy) / (n·Σx² − (Σx)²); for points (0,0), (1,2), (2,4) it
                // is (3·10 − 3·6) / (3·5 − 9) = 2.
                Double m = (no * sxy - sx * sy) / (no * sx2 - sx * sx);
                // With index 250 and no 500 the centre is entry 500.
                Double center_frequency = frequency_buffer[index + no / 2];

                // The correction is cast to sbyte before subtracting, so fractions are dropped: a
                // slope of 0.5 units per Hz at 3 Hz from the centre removes 1.
                for (int i = 0; i < no; i++)
                {
                    // Remove the linear phase trend around the center frequency
                    angle_buffer[i + index] -= (sbyte)(m * (frequency_buffer[i + index] - center_frequency));
                }
            }
        }

        /// <summary>
        /// Sample standard deviation of no phase values starting at index; returns 0 when no is 2
        /// or less.
        /// </summary>
        private static double StandardDeviationPhase(ref sbyte[] angle_buffer, ushort index, int no)
        {
            Double standard_deviation = 0.0;
            Double angle_square_sum = 0.0, angle_sum = 0.0;

            {
                if (no > 2)
                {
                    for (int i = 0; i < no; i++)
                    {
                        sbyte single_angle = angle_buffer[index + i];
                        angle_sum = angle_sum + single_angle;
                        angle_square_sum = angle_square_sum + single_angle * single_angle;
                    }
                    // (Σa² − (Σa)²/n) / (n − 1); for 1, 2, 3 this is (14 − 12) / 2 = 1, so the
                    // result is 1. The Abs keeps a small negative from rounding out of the square
                    // root.
                    standard_deviation = ((angle_square_sum) - angle_sum * angle_sum / no) / (no - 1);
                    standard_deviation = Math.Sqrt(Math.Abs(standard_deviation));
                }
            }

            return standard_deviation;
        }

        /// <summary>
        /// Returns the single nominal frequency lying strictly inside the band, or the band
        /// midpoint when none or several do; 30–80 kHz contains 38 and 70 kHz, so it returns 55000.
        /// </summary>
        private double EstimateNominalFrequency(double minFrequency, double maxFrequency)
        {
            int countFrequencies = 0;
            double estimatedFrequency = ((minFrequency + maxFrequency)/2);
            int nominalFrequencyIndex = 0;

            // Reverse check if the given frequency range could match a nominal frequency
            for (int i = 0; i < NOMINAL_FREQUENCIES.Length; i++)
            {
                // Strict comparisons: a band edge equal to a nominal frequency does not count.
                if(minFrequency < NOMINAL_FREQUENCIES[i] && maxFrequency > NOMINAL_FREQUENCIES[i])
                { 
                    countFrequencies++;
                    nominalFrequencyIndex = i;
                }
            }
            if (countFrequencies == 1)
                estimatedFrequency = NOMINAL_FREQUENCIES[nominalFrequencyIndex];

            return estimatedFrequency;
        }

        private void WriteComplexVector2File(FloatComplexVector signalData, string fileName)
        {
            String debugFile = @"C:\WBTData\" + fileName;
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < signalData.Length; i++)
            {
                FloatVector imag = NMathFunctions.Imag(signalData);
                FloatVector re = NMathFunctions.Real(signalData);
                builder.AppendLine(re[i].ToString("E5") + " , " + imag[i].ToString("E5"));
            }
            StreamWriter Writer = new StreamWriter(debugFile);
            try
            {
                Writer.Write(builder.ToString());
            }
            finally
            {
                if (Writer != null)
                    Writer.Dispose();
            }
        }

        /// <summary>
        /// One sample's four quadrant values as real/imaginary pairs, copied into the per-quadrant
        /// vectors in CalculatePulseCompressedSplitBeamData.
        /// </summary>
        public class SplitBeamSample
        {
            public float PortForeRe;
            public float PortForeIm;
            public float ForeStarboardRe;
            public float ForeStarboardIm;
            public float StarboardAftRe;
            public float StarboardAftIm;
            public float AftPortRe;
            public float AftPortIm;
        }

        /// <summary>
        /// One ping as read by DynamicSerializer; NoOfSamples gives the array length through the
        /// Serialize attribute and sizes every per-ping buffer.
        /// </summary>
        public class SplitBeamSampleCollection
        {
            public ulong Time;
            public int NoOfSamples;
            public int nComplexPerSample;
            public int nBytesPerFloat;
            [Serialize(SizeField = "NoOfSamples")]
            public SplitBeamSample[] splitBeamSample;
        }
    }
}
