/*
 * Builds WPF resource dictionaries from XAML text and installs them on a FrameworkElement. Each
 * dictionary joins the resource header, a base style chosen by Visual Studio version, extra style
 * markup and the footer, and is parsed by XamlReader. ApplyVSStyle installs two such dictionaries.
 * In the first, the extra markup gives every TaskCanvas control type an implicit style based on
 * its Default…Style key; the second carries the caller's custom markup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Xml;

namespace TaskCanvas
{
    class Styler
    {
        private class StyleKeys
        {
            public string key;
            public string targetType;

            public StyleKeys(string key, string targetType)
            {
                this.key = key;
                this.targetType = targetType;
            }
        }

        public static void ApplyVSStyle(FrameworkElement e, string customStyleResources, string vsVersion)
        {
            // Clearing first keeps repeated calls from stacking dictionaries. The custom
            // dictionary is added last, so for a key defined in both, WPF lookup finds the custom
            // version.
            e.Resources.MergedDictionaries.Clear();
            e.Resources.MergedDictionaries.Add(CreateDefaultResources(vsVersion));
            e.Resources.MergedDictionaries.Add(CreateResources(customStyleResources, vsVersion));
        }


        private static ResourceDictionary CreateDefaultResources(string vsVersion)
        {
            return CreateResources(DefaultStylesUsage(), vsVersion);
        }

        private static ResourceDictionary CreateResources(string customStyleResources, string vsVersion)
        {
            // Version strings starting with "17" take style2022 and all others take style. The
            // pieces are joined as raw text, so customStyleResources must be well-formed XAML
            // elements that fit between header and footer.
            return CreateCompleteResource(Resources.ResourceDictionaryHeader + (vsVersion.StartsWith("17") ? Resources.style2022 : Resources.style) + customStyleResources + Resources.ResourceDictionaryFooter);
        }

        private static List<StyleKeys> MakeDefaultStyleKeys()
        {
            string[] types = { 
                             "Toolbar", 
                             "CanvasControl", 
                             "UnloadedEditorStub", 
                             "TabInternals", 
                             "TabFileName", 
                             "TabMethodSeparator", 
                             "TabMethodName", 
                             "TabCustomName", 
                             "Tab",
                             "CloseTabButton",
                             "MaximizeTabButton",
                             "MinimizeTabButton",
                             "RestoreTabButton"
            };
            List<StyleKeys> keys = new List<StyleKeys>();

            foreach (string type in types)
            {
                // For "Tab" this gives the key DefaultTabStyle and the target type TaskCanvas:Tab.
                keys.Add(new StyleKeys("Default" + type + "Style", "TaskCanvas:" + type));
            }

            return keys;
        }

        private static string DefaultStylesUsage()
        {
            string s = "";
            foreach (StyleKeys kv in MakeDefaultStyleKeys())
            {
                s += "<Style TargetType=\"" + kv.targetType + "\" BasedOn=\"{StaticResource " + kv.key + "}\"/>";
            }
            return s;
        }

        private static ResourceDictionary CreateCompleteResource(string completeStyle)
        {
            using (StringReader sr = new StringReader(completeStyle))
            {
                // Malformed markup or an undeclared prefix makes Load throw, and the exception
                // reaches ApplyVSStyle's caller.
                return System.Windows.Markup.XamlReader.Load(new XmlTextReader(sr)) as ResourceDictionary;
            }
        }
    }
}
