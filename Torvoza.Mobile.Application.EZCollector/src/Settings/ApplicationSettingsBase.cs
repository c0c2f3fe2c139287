/*
 * Wraps Xamarin.Essentials Preferences in typed load and save helpers, one overload per value
 * type: double, DateTime, int, string and bool. The argument's type chooses the overload, so a key
 * should be read with the same type it is written with. Loads return the supplied default on any
 * exception, while saves let exceptions propagate to the caller.
 */
using System;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;

namespace Torvoza.Mobile.Application.EZCollector.Settings
{
    public class ApplicationSettingsBase
    {
        /// <summary>
        /// settingName defaults to the calling member's name via CallerMemberName. From a property
        /// accessor that is the property name, so calls from a constructor must pass the key
        /// explicitly.
        /// </summary>
        protected double LoadSetting(double defaultValue, [CallerMemberName] string settingName = null)
        {
            try
            {
                return Preferences.Get(settingName, defaultValue);
            }
            catch
            {
                return defaultValue;
            }
        }

        protected DateTime LoadSetting(DateTime defaultValue, [CallerMemberName] string settingName = null)
        {
            try
            {
                return Preferences.Get(settingName, defaultValue);
            }
            catch
            {
                return defaultValue;
            }
        }

        protected int LoadSetting(int defaultValue, [CallerMemberName] string settingName = null)
        {
            try
            {
                return Preferences.Get(settingName, defaultValue);
            }
            catch
            {
                return defaultValue;
            }
        }


        protected string LoadSetting(string defaultValue, [CallerMemberName] string settingName = null)
        {
            try
            {
                return Preferences.Get(settingName, defaultValue);
            }
            catch
            {
                return defaultValue;
            }
        }

        protected bool LoadSetting(bool defaultValue, [CallerMemberName] string settingName = null)
        {
            try
            {
                return Preferences.Get(settingName, defaultValue);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Unlike the loads, the saves have no try/catch, so a failing write throws to the setter
        /// that called it.
        /// </summary>
        protected void SaveSetting(double value, [CallerMemberName] string settingName = null)
        {
            Preferences.Set(settingName, value);
        }

        protected void SaveSetting(DateTime value, [CallerMemberName] string settingName = null)
        {
            Preferences.Set(settingName, value);
        }

        protected void SaveSetting(int value, [CallerMemberName] string settingName = null)
        {
            Preferences.Set(settingName, value);
        }

        protected void SaveSetting(string value, [CallerMemberName] string settingName = null)
        {
            Preferences.Set(settingName, value);
        }

        protected void SaveSetting(bool value, [CallerMemberName] string settingName = null)
        {
            Preferences.Set(settingName, value);
        }
    }
}
