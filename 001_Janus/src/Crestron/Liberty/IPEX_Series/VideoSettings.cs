using System.Collections.Generic;

namespace Janus.Crestron.Liberty.IPEX_Series
{
    /// <summary>
    /// The video choices a model offers the web page: formats per video mode, the modes, aspects and
    /// HDMI audio modes, or the output resolutions of a model that sets those instead.
    /// </summary>
    public class VideoSettings
    {
        public VideoFormat[] FastVideoFormats { get; set; }
        public VideoFormat[] SyncScaleVideoFormats { get; set; }
        public Dictionary<string, string> VideoMode { get; set; }
        public Dictionary<string, string> Aspect { get; set; }
        public Dictionary<string, string> HdmiMode { get; set; }
        public Dictionary<int, string> Resolutions { get; set; }

        public VideoSettings(VideoFormat[] syncScaleVideoFormats, VideoFormat[] fastVideoFormats)
        {
            VideoMode = new Dictionary<string, string>();
            Aspect = new Dictionary<string, string>();
            HdmiMode = new Dictionary<string, string>();

            SyncScaleVideoFormats = syncScaleVideoFormats;
            FastVideoFormats = fastVideoFormats;
        }

        public VideoSettings(Dictionary<int, string> resolutions)
        {
            Resolutions = resolutions;
        }

        public void AddVideoMode(string name, string mode)
        {
            VideoMode.Add(name, mode);
        }

        public void AddAspect(string name, string mode)
        {
            Aspect.Add(name, mode);
        }

        public void AddHdmiMode(string name, string mode)
        {
            HdmiMode.Add(name, mode);
        }
    }

    public class OutputVolumeAttributesEventArgs : System.EventArgs
    {
        public OutputVolumeAttributesEventArgs(ushort output, ushort percent, ushort analog, ushort native)
        {
            Output = output;
            Percent = percent;
            Analog = analog;
            Native = native;
        }

        public ushort Output { get; private set; }
        public ushort Percent { get; private set; }
        public ushort Analog { get; private set; }
        public ushort Native { get; private set; }
    }
}
