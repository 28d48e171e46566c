/*
 * Base for bindable objects: setters go through SetValue, which stores a new value and raises
 * PropertyChanged only when it differs from the old one.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Common
{
    [DataContract]
    [Serializable]
    public class ViewModeBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Keeps subscribed handlers out of binary serialization of the object.
        /// </summary>
        [field: NonSerialized()]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName]string name = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// 調用此方法進行相關屬性的更改設置。
        /// </summary>
        /// <returns>
        /// true if the value changed; otherwise false.
        /// </returns>
        protected virtual bool SetValue<T>(ref T properValue, T value, [CallerMemberName] string name = "")
        {
            // object.Equals treats two nulls as equal, so assigning the same value again returns
            // false and raises no event.
            if (object.Equals(properValue, value))
                return false;
            properValue = value;
            this.OnPropertyChanged(name);
            return true;
        }

    }



}
