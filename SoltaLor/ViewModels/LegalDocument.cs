/*
 * Describes one legal document record read from JSON: an id, an update date kept as text, and a
 * flag for pending updates.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;

namespace SoltaLor.ViewModels
{
    public class LegalDocument
    {
        [JsonProperty("docId")]
        public string DocId { get; set; }

        [JsonProperty("updateDate")]
        public string UpdateDate { get; set; }

        /// <summary>
        /// The JSON key isUpdated maps to HasLegalUpdates. These key names come from
        /// Newtonsoft.Json attributes, so they apply when that library does the reading or writing.
        /// </summary>
        [JsonProperty("isUpdated")]
        public bool HasLegalUpdates { get; set; }
    }
}
