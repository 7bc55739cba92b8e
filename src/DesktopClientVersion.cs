using System.Runtime.Serialization;

namespace Sylalix.Desktop.Host
{
    /// <summary> Response for /api/Desktop/GetActiveDesktopClientVersion endpoint. </summary>
    [DataContract]
    public class DesktopClientVersion
    {
        /// <summary> The version of the Sylalix Desktop Client. </summary>
        [DataMember(Name = "version")]
        public string Version { get; set; }
        
        /// <summary> The URL needed to download the Sylalix Desktop Client. </summary>
        [DataMember(Name = "downloadUrl")]
        public string DownloadUrl { get; set; }
    }
}
