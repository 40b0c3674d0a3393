/*
 * Keeps RTT statistics from the samples passed to UpdateRtt: the minimum, the latest, a smoothed
 * value and a variance. Until the first sample arrives, the getters return fixed initial values.
 * GetProbeTimeout adds the smoothed RTT, four times the variance (at least 1) and a
 * caller-supplied ack delay. FirstSampleTime records when the first sample arrived, and zero means
 * no sample yet.
 */
using System;

namespace Certificates
{
    class RttEstimator
    {
        private const int InitialRtt = 333;

        private int MinRtt = int.MaxValue;
        private int SmoothedRtt;
        private int RttVar;
        private int LatestRtt;

        private long FirstSampleTime;

        // Reference
        // https://datatracker.ietf.org/doc/html/rfc9002#section-5
        public void UpdateRtt(int rtt, int acktoL)
        {
            // The time is set only once. Callers test for zero to tell whether any sample has been
            // taken.
            if (FirstSampleTime == 0) {
                FirstSampleTime = FileSystem.StreamUtil.CurrentMillis();
            }

            LatestRtt = rtt;
            if (rtt < MinRtt) {
                MinRtt = rtt;
            }

            // The first sample seeds the estimate directly: a 100 ms sample gives SmoothedRtt 100
            // and RttVar 50. A later sample of 0 would reseed it, since zero is the "no sample"
            // marker.
            if (SmoothedRtt == 0) {
                SmoothedRtt = rtt;
                RttVar = (rtt / 2);
                return;
            }

            // The ack delay is subtracted only when the result stays at or above MinRtt. With min
            // 40 and delay 10, a latest of 80 becomes 70, while a latest of 45 stays 45.
            if (MinRtt + acktoL < LatestRtt)
            {
                rtt = LatestRtt - acktoL;
            }

            // RTTs were implemented with signed numbers in the core modules
            SmoothedRtt = ((7 * SmoothedRtt) + rtt) / 8;

            // Integer arithmetic truncates: smoothed 100 and sample 60 give (700 + 60) / 8 = 95.
            // The deviation |95 - 60| = 35 is taken against the new smoothed value, so RttVar 50
            // becomes (150 + 35) / 4 = 46.
            int aD = System.Math.Abs(SmoothedRtt - rtt);
            RttVar = ((3 * RttVar) + aD) / 4;
        }

        // Probe Timeout(PTO)
        public long GetProbeTimeout(long ackDelay)
        {
            // Note: PersistentCongestionDuration() relys on this definition 
            return (GetSmoothedRtt() + System.Math.Max((4 * GetRttVar()), 1) + ackDelay);
        }

        public int GetSmoothedRtt()
        {
            if (SmoothedRtt == 0) {
                // 333ms, recommended inital rtt value
                // https://datatracker.ietf.org/doc/html/rfc9002#name-estimating-the-round-trip-t
                return InitialRtt;
            }
            return SmoothedRtt;
        }

        public int GetRttVar()
        {
            if (SmoothedRtt == 0) {
                // Initial value expressed in the core module
                return 166;
            }
            return RttVar;
        }

        public int GetLatestRtt()
        {
            return LatestRtt;
        }

        public long GetFirstSampleTime()
        {
            return FirstSampleTime;
        }

        public override string ToString() {
            return "[RTT]: min_rtt(" + MinRtt.ToString() + "), smoothed_rtt(" + SmoothedRtt.ToString() + "), rttvar(" + RttVar.ToString() + "), latest_rtt(" + LatestRtt.ToString() + ")";
        }
    }
}
