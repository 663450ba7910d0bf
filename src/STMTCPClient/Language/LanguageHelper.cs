/*
 * Chooses the UI language once, on first use of the class. The static constructor makes sure an
 * ini file exists in the temp folder and points IniHelper at it. It then reads a stored language
 * number, or derives one from the current culture and saves it, and uses GetLang to put the
 * matching Langs entry into SysLang.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using STMTCPClient.DB;
using System.IO;
using System.Globalization;

namespace STMTCPClient.Language
{
    static class LanguageHelper
    {
        public static Lang SysLang;
        public static List<Lang> Langs;

        private static int selectLang = 0;

        static LanguageHelper()
        {
            var path = Path.GetTempPath();
            var fileName = path + "\\CloudV3-Update-Tool.ini";
            if (!File.Exists(fileName))
                File.Create(fileName).Close();

            IniHelper.FILEPATH = fileName;
            var lang = IniHelper.Read("DefaultLang", "DefaultLang", "", 255);
            if (String.IsNullOrEmpty(lang))
            {
                // Any culture name other than zh-CN stores 1, while zh-CN keeps the default 0.
                if (CultureInfo.CurrentCulture.Name != "zh-CN")
                    selectLang = 1;                              
                IniHelper.WriteIniString("DefaultLang", "DefaultLang", selectLang.ToString());
            }
            else
            {
                selectLang = Convert.ToInt32(lang);
            }

            Langs = new List<Lang>
            {
                new Lang(),
                LangEN.enLng,
            };

            GetLang(selectLang);
        }

        public static void GetLang(int selectLang)
        {
            if (Langs != null)
            {
                // The match is by Lang.ID, not by list position. An ID with no entry, e.g. a
                // stored 5, falls back to a new default Lang.
                Lang lang = Langs.FirstOrDefault(t => t.ID == selectLang);
                if (lang != null)
                {
                    SysLang = lang;
                }
                else
                {
                    SysLang = new Lang();
                }
            }
        }
    }
}
