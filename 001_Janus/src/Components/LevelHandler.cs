using System;

namespace Janus.Components
{
    /// <summary>
    /// A level in the device's native range, set and read as native, percent (0-100) or analog
    /// (0-65535). A level set is handed to onOutputLevelChange; the device's level is reported
    /// through onFeedbackLevelChange, at once when FeedbackExpected is false, else when
    /// UpdateLevelToActualValue brings it.
    /// </summary>
    public class LevelHandler
    {
        const float ANALOG_MAX = 65535;

        readonly int _min;
        readonly int _max;
        float _level;

        public LevelHandler(int min, int max)
        {
            _min = min;
            _max = max;
            _level = min;
            FeedbackExpected = true;
            Step = 1;
        }

        public bool FeedbackExpected { get; set; }
        public LevelCallback onOutputLevelChange { get; set; }
        public LevelCallback onFeedbackLevelChange { get; set; }
        public int Step { get; set; }

        /// <summary>The device's level, native; a level set is kept inside the range.</summary>
        public float Level
        {
            get { return _level; }
            set
            {
                float level = Math.Max(_min, Math.Min(_max, value));
                if (onOutputLevelChange != null)
                    onOutputLevelChange(level);
                if (!FeedbackExpected)
                    UpdateLevelToActualValue(level);
            }
        }

        public float PercentLevel
        {
            get { return (_level - _min) * 100 / (_max - _min); }
        }

        public float AnalogLevel
        {
            get { return (_level - _min) * ANALOG_MAX / (_max - _min); }
        }

        public ushort SetPercentLevel
        {
            set { Level = (float)Math.Round(_min + (_max - _min) * value / 100.0); }
        }

        public ushort SetAnalogLevel
        {
            set { Level = (float)Math.Round(_min + (_max - _min) * value / ANALOG_MAX); }
        }

        public void StepUp()
        {
            Level = _level + Step;
        }

        public void StepDown()
        {
            Level = _level - Step;
        }

        public void UpdateLevelToActualValue(float level)
        {
            if (level == _level)
                return;
            _level = level;
            if (onFeedbackLevelChange != null)
                onFeedbackLevelChange(level);
        }
    }
}
