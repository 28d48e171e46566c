/*
 * Supplies a change-notifying base class for bindable view models and a small record that pairs a
 * byte tag with a TYPE marker and a boxed value. SetValue writes a backing field only when the new
 * value differs under the default equality comparer, then raises PropertyChanged with the calling
 * property's name.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.IO.Ports;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;

namespace WriteLineTest
{
    [Serializable]
    [DataContract]
    public class ViewModeBase : INotifyPropertyChanged
    {
        /// <summary>
        /// The field target puts NonSerialized on the compiler-generated delegate field, so
        /// subscribers are left out of binary serialization of the model.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        protected virtual bool SetValue<T>(ref T properValue, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            // Setting 5 over a stored 5 returns false and raises no notification, so callers can
            // use the result to skip dependent work.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(properValue, value))
            {
                return false;
            }
            properValue = value;
            this.OnPropertyChanged(name);
            return true;
        }
    }

    public struct ConfigInfo
    {
        public byte Tag;
        public TYPE Type;
        /// <summary>
        /// Value is boxed and nothing checks that its runtime type matches Type.
        /// </summary>
        public object Value;
        public ConfigInfo(byte tag,TYPE type,object value)
        {
            Tag = tag;
            Type = type;
            Value = value;
        }
    }
}
