/*
 * JSON body whose "url" field Newtonsoft maps onto Url.
 */
using Newtonsoft.Json;

namespace NebulaCommunication.Contract.Installers
{
    public class InstallerDownloadUrlResponse
    {
        [JsonProperty(PropertyName = "url")]
        public string Url { get; set; }
    }
}
