using Crestron.RAD.Common;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.BasicDriver;

namespace Janus.Crestron.Liberty.IPEX6000
{
    /// <summary>
    /// Audio and Video settings for the output channels
    /// </summary>
    public class OutputSetting
    {
        /// <summary>
        /// Mode and aspect are kept as raw strings with no checking of allowed values.
        /// </summary>
        public string HdmiMode { get; set; }
        public string VideoMode { get; set; }
        public string Aspect { get; set; }
        public VideoFormat Format { get; set; }

        /// <summary>
        /// Parameterless constructor leaves every member null, including Format.
        /// </summary>
        public OutputSetting()
        {

        }

        /// <summary>
        /// Create a new OutputSetting based on specified HDMI mode, video setting, aspect, and format.
        /// </summary>
        /// <param name="hdmiMode">HDMI Mode setting</param>
        /// <param name="videoMode">Video mode setting</param>
        /// <param name="aspect">Video aspect ratio setting</param>
        /// <param name="videoFormat">VideoFormat describing dimension and framerate</param>
        public OutputSetting(string hdmiMode, string videoMode, string aspect, VideoFormat videoFormat)
        {
            HdmiMode = hdmiMode;
            VideoMode = videoMode;
            Aspect = aspect;
            // The VideoFormat is stored by reference, so changes to it later show through this
            // setting.
            Format = videoFormat;
        }
    }
}
