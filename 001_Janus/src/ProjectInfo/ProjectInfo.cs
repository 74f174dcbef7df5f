using Crestron.SimplSharp;

namespace Janus.ProjectInfo {
    /// <summary>
    /// Defines a singleton class containing project specific meta data such as version id.
    /// 
    /// Maintain updates here as part of the release management process on a per project basis.
    /// 
    /// </summary>
    public class ProjectInfo {
        public static readonly ProjectInfo ProgInfo = new ProjectInfo();

        /// <summary>
        /// An empty version string falls back to "0.0" so callers never receive a blank version.
        /// </summary>
        public string version => (_version.Length > 0) ? _version : "0.0";

        string _version = "2.0.0";
        
    }
}
