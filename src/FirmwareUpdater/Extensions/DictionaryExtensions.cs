/*
 * Reads values from dictionaries without throwing when the dictionary is null or the key is
 * absent, returning a fallback instead. The two generic overloads work on any IDictionary. The
 * typed helpers work on string-to-object maps such as parsed JSON. Each typed helper first accepts
 * a value already of the target type, then tries parsing the value's ToString text, and otherwise
 * returns the fallback.
 */
using System;
using System.Collections.Generic;

namespace FirmwareUpdater.Extensions
{
    /// <summary>
    /// 字典扩展方法
    /// 替代直接使用 dictionary[key] 下标访问，防止 KeyNotFoundException
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// 获取值，不存在则返回类型默认值
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(
            this IDictionary<TKey, TValue> dictionary,
            TKey key)
        {
            if (dictionary == null)
                return default(TValue);
            // TryGetValue sets value to default(TValue) when the key is missing, so its bool
            // result can be ignored here: a missing key gives 0 for int and null for string.
            TValue value;
            dictionary.TryGetValue(key, out value);
            return value;
        }

        /// <summary>
        /// 获取值，字典为 null 或键不存在则返回指定的默认值
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(
            this IDictionary<TKey, TValue> dictionary,
            TKey key,
            TValue defaultValue)
        {
            if (dictionary == null)
                return defaultValue;
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// 安全地从字典获取字符串值（最常用于 JSON 解析）
        /// </summary>
        public static string GetStringValue(this IDictionary<string, object> dictionary, string key, string defaultValue = "")
        {
            if (dictionary == null)
                return defaultValue;
            if (dictionary.TryGetValue(key, out object value))
                return value?.ToString() ?? defaultValue;
            return defaultValue;
        }

        /// <summary>
        /// 安全地从字典获取整数值
        /// </summary>
        public static int GetIntValue(this IDictionary<string, object> dictionary, string key, int defaultValue = 0)
        {
            if (dictionary == null)
                return defaultValue;
            if (dictionary.TryGetValue(key, out object value))
            {
                if (value is int i) return i;
                // The value's text is parsed as a last resort: "42" and a boxed long 42 both give
                // 42, while 3.5, "abc" or null give defaultValue.
                if (int.TryParse(value?.ToString(), out int parsed)) return parsed;
            }
            return defaultValue;
        }

        /// <summary>
        /// 安全地从字典获取布尔值
        /// </summary>
        public static bool GetBoolValue(this IDictionary<string, object> dictionary, string key, bool defaultValue = false)
        {
            if (dictionary == null)
                return defaultValue;
            if (dictionary.TryGetValue(key, out object value))
            {
                if (value is bool b) return b;
                // bool.TryParse accepts "true" or "False" in any letter case, but not "1" or
                // "yes", which fall back to defaultValue.
                if (bool.TryParse(value?.ToString(), out bool parsed)) return parsed;
            }
            return defaultValue;
        }

        /// <summary>
        /// 安全地从字典获取 DateTime
        /// </summary>
        public static DateTime? GetDateTimeValue(this IDictionary<string, object> dictionary, string key)
        {
            if (dictionary == null)
                return null;
            if (dictionary.TryGetValue(key, out object value))
            {
                if (value is DateTime dt) return dt;
                // Text is parsed with the current culture's rules; a missing or unparsable value
                // gives null rather than a placeholder date.
                if (DateTime.TryParse(value?.ToString(), out DateTime parsed)) return parsed;
            }
            return null;
        }
    }
}
