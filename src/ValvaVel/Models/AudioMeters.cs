/*
 * An immutable snapshot of one channel's meter readings: peak, peak maximum and RMS levels in
 * decibels, with the channel id and label.
 */
namespace ValvaVel.Models
{
    public class AudioMeters
    {
        public AudioMeters(int channelId, float peakDb, float peakMaxDb, float rmsDb, string label)
        {
            ChannelId = channelId;
            PeakDb = peakDb;
            PeakMaxDb = peakMaxDb;
            RmsDb = rmsDb;
            Label = label;
        }

        public int ChannelId { get; }
        public float PeakDb { get; }
        public float PeakMaxDb { get; }
        public float RmsDb { get; }
        public string Label { get; }
    }
}
