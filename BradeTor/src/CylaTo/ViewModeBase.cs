using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using System.Windows;

namespace CylaTo
{
    /// <summary>
    /// UI 界面数据基础类
    /// </summary>
    [Serializable]
    [DataContract]
    public class ViewModeBase : INotifyPropertyChanged
    {
        /// <summary>
        /// 属性修改绑定
        /// </summary>
        [field: NonSerializedAttribute()]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 属性修改后改变，传参 this，以及修改的属性名
        /// </summary>
        /// <param name="name"></param>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // The property name comes from the caller through CallerMemberName unless given.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// 赋值之后，自动会OnPropertyChanged 来同步 UI 以及保存本地配置
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="properValue"></param>
        /// <param name="value"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        protected virtual bool SetValue<T>(ref T properValue, T value, [CallerMemberName] string name = "")
        {
            // No event fires when the value is unchanged, so repeated assignments do not refresh
            // bindings. The return value tells whether a change happened.
            if (EqualityComparer<T>.Default.Equals(properValue, value)) { return false; }

            properValue = value;
            OnPropertyChanged(name);
            return true;
        }
    }
}
