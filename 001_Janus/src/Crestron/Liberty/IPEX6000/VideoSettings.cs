/*
 * Holds the video options offered to clients: fast and sync-scale format arrays plus name-to-value
 * maps for video mode, aspect and HDMI mode, or, from the second constructor, only a resolution
 * map. The two constructors fill separate members, so each object is one kind or the other.
 */
using System.Collections.Generic;

namespace Janus
{
  namespace Crestron
  {
    namespace Liberty
    {
      namespace IPEX6000
      {
        public class VideoSettings
        {
            public VideoFormat[] FastVideoFormats {get; set;}

            public VideoFormat[] SyncScaleVideoFormats {get;set;}

            public Dictionary<string, string> VideoMode {get;set;}

            public Dictionary<string, string> Aspect {get;set;}

            public Dictionary<string, string> HdmiMode {get;set;}

            public Dictionary<int, string> Resolutions {get;set;}

            /// <summary>
            /// Leaves Resolutions null, and the three maps start empty so the Add methods can fill
            /// them.
            /// </summary>
            public VideoSettings(VideoFormat[] fastVideoFormats, VideoFormat[] syncScaleVideoFormats)
            {
              VideoMode = new Dictionary<string, string>();

              Aspect = new Dictionary<string, string>();

              HdmiMode = new Dictionary<string, string>();

              FastVideoFormats = fastVideoFormats;
              SyncScaleVideoFormats = syncScaleVideoFormats;
            }

            /// <summary>
            /// Leaves the format arrays and all three maps null, so calling an Add method on this
            /// object throws NullReferenceException.
            /// </summary>
            public VideoSettings(Dictionary<int, string> resolutions)
            {
              Resolutions = resolutions;
            }

            /// <summary>
            /// Dictionary.Add throws ArgumentException if the name is already present, so each name
            /// can be added only once per map.
            /// </summary>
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
      }
    }
  }
}
