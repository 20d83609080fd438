using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using global::EltaRen.UI.Html;
using Xunit;

namespace Tests.EltaRen.Ui
{
    public class HtmlPageTests
    {
        /// <summary>The method names the bridge's dispatch switch (OnWebMessageReceived) compares against: ldstr "x"; call string.op_Equality.</summary>
        private static SortedSet<string> DispatchedMethods()
        {
            var m = typeof(BridgeApi).GetMethod("OnWebMessageReceived", BindingFlags.NonPublic | BindingFlags.Instance);
            var il = m.GetMethodBody().GetILAsByteArray();
            var set = new SortedSet<string>();
            for (int i = 0; i + 9 < il.Length; i++)
                if (il[i] == 0x72 && il[i + 4] == 0x70 && il[i + 5] == 0x28)
                    try
                    {
                        if (m.Module.ResolveMethod(BitConverter.ToInt32(il, i + 6)).Name == "op_Equality")
                            set.Add(m.Module.ResolveString(BitConverter.ToInt32(il, i + 1)));
                    }
                    catch (ArgumentException) { }
            return set;
        }

        [Fact]
        public void ShippedPageListsExactlyTheMethodsTheBridgeDispatches()
        {
            // The page the HTML host loads (web/index.html under the plug-in folder), as shipped beside the part.
            var path = (string)typeof(MdtHtmlHost).GetField("PagePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var page = File.ReadAllText(path);
            Assert.Contains("window.chrome.webview", page);
            var listed = Regex.Matches(Regex.Match(page, @"var METHODS = \[(.*?)\];").Groups[1].Value, "\"(\\w+)\"")
                .Cast<Match>().Select(x => x.Groups[1].Value).ToList();
            var dispatched = DispatchedMethods();
            Assert.True(dispatched.Count > 100, "dispatch table read: " + dispatched.Count);
            Assert.Equal(dispatched, new SortedSet<string>(listed));
            Assert.Equal(listed.Count, dispatched.Count);
        }
    }
}
