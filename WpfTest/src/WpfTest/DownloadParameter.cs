/*
 * Per-slot settings and the whole setup; MainWindow saves DownloadConfig to JSON and loads it
 * back, one DownloadParameter per row.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Windows;
using Common;

namespace WpfTest
{
    public class DownloadParameter : ViewModeBase
    {
        private ObservableCollection<string> _PortNames;
        public ObservableCollection<string> PortNames { get => _PortNames; set => SetValue(ref _PortNames, value); }

        /// <summary>
        /// Number and Parameter are plain properties, so changing them from code raises no
        /// PropertyChanged and a bound row will not refresh.
        /// </summary>
        public int Number { get; set; }


        public string Parameter { get; set; }

        private string _Status;
        /// <summary>
        /// Status and Result are run output only and are left out of the saved JSON.
        /// </summary>
        [JsonIgnore]
        public string Status { get => _Status; set => SetValue(ref _Status, value); }

        private string _Result;
        [JsonIgnore]
        public string Result { get => _Result; set => SetValue(ref _Result, value); }
    }

    public class DownloadConfig : ViewModeBase
    {
       public string AppPath { get; set; }
        public int PortCount { get; set; } = 16;

        public List<DownloadParameter> lsParm { get; set; } = new List<DownloadParameter>();
    }



}
