using Crestron.RAD.Common;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.BasicDriver;


namespace Janus.Crestron.Liberty.IPEX6000
{
    /// <summary>
    /// A representation of a video format, with an X resolution, Y resolution, and Framerate
    /// </summary>
    public class VideoFormat
    {
        /// <summary>
        /// X resolution
        /// </summary>
        public ushort X { get; set; }

        /// <summary>
        /// Y resolution
        /// </summary>
        public ushort Y { get; set; }

        /// <summary>
        /// Framerate in frames per second
        /// </summary>
        public ushort? FPS { get; set; }

        /// <summary>
        /// Label for the combination of X, Y, FPS
        /// </summary>
        public string LABEL { get; set; }

        /// <summary>
        /// Parameterless constructor leaves X and Y at zero and FPS null; LABEL is never set by
        /// either constructor.
        /// </summary>
        public VideoFormat()
        {

        }

        /// <summary>
        /// A representation of a video format, with an X resulution, Y resolution, and Framerate
        /// </summary>
        public VideoFormat(ushort x, ushort y, ushort fps)
        {
            // FPS is nullable but this constructor always gives it a value, so null only comes
            // from the empty constructor or a later set.
            X = x;
            Y = y;
            FPS = fps;
        }
    }
}
