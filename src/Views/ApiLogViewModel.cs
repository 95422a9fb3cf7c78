/*
 * Wraps one logged API call for display, turning its fields into short strings and a status
 * colour. Every formatted value is recomputed from the wrapped entry on each read.
 */
using PeldaRel.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using System;
using Windows.Graphics;
using Windows.UI;

namespace PeldaRel.Views
{
    public class ApiLogViewModel
    {
        public ApiLogEntry Entry { get; }
        
        public string Method => Entry.Method;
        public string UrlShort {
            get {
                try {
                    return new Uri(Entry.Url).PathAndQuery;
                } catch {
                    return Entry.Url;
                }
            }
        }
        public string TimestampFormatted => Entry.Timestamp.ToString("HH:mm:ss");
        /// <summary>
        /// A status of zero or below means no response code, so it shows "ERR".
        /// </summary>
        public string StatusCodeText => Entry.StatusCode <= 0 ? "ERR" : Entry.StatusCode.ToString();
        /// <summary>
        /// Each read builds a new brush. 2xx is green and 3xx is orange. Everything else is red,
        /// including 4xx, 5xx and the "ERR" case.
        /// </summary>
        public SolidColorBrush StatusCodeColorBrush {
            get {
                if (Entry.StatusCode >= 200 && Entry.StatusCode < 300) return new SolidColorBrush(Color.FromArgb(255, 48, 209, 88)); // Green
                if (Entry.StatusCode >= 300 && Entry.StatusCode < 400) return new SolidColorBrush(Color.FromArgb(255, 255, 149, 0)); // Orange
                return new SolidColorBrush(Color.FromArgb(255, 255, 69, 58)); // Red
            }
        }

        public ApiLogViewModel(ApiLogEntry entry)
        {
            Entry = entry;
        }
    }
}
