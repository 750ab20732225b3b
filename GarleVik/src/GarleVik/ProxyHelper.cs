/*
 * Reads the current user's Internet Explorer proxy setting through WinHTTP and turns it into a
 * host and port. Separately, it asks WinINet whether the connection uses a proxy. GetProxy feeds
 * the text from GetSystemProxyTextValue into ParseProxies. ParseProxies splits that text on
 * semicolons, parses each entry with ParseSingleProxy and returns the results in order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GarleVik
{
    public class PelvatorWebProxy
    {
        public string Ip;
        public int Port;
    }
    public class ProxyHelper
    {
        /// <summary>
        /// Sequential Unicode layout mirrors the native structure, so the pointer fields line up
        /// with the strings WinHTTP fills in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
        {
            public bool fAutoDetect;
            public IntPtr lpszAutoConfigUrl;
            public IntPtr lpszProxy;
            public IntPtr lpszProxyBypass;
        }

        [DllImport("winhttp.dll", SetLastError = true)]
        private static extern bool WinHttpGetIEProxyConfigForCurrentUser(
            ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG pProxyConfig);

        [Flags]
        private enum InternetConnectionState_e : int
        {
            INTERNET_CONNECTION_PROXY = 0x04,
        }

        [DllImport("wininet.dll", CharSet = CharSet.Auto)]
        private extern static bool InternetGetConnectedState(ref InternetConnectionState_e lpdwFlags, int dwReserved);

        public static PelvatorWebProxy GetProxy()
        {
            // Throws when nothing parses, for example on "No proxy detected".
            return ParseProxies(GetSystemProxyTextValue())[0];
        }

        private static List<PelvatorWebProxy> ParseProxies(string input)
        {
            // Removes every occurrence of the prefix added by GetSystemProxyTextValue. Other text,
            // such as the no-proxy message, passes through and fails to parse.
            input = input.Replace("Proxy: ", string.Empty);

            var proxyList = new List<PelvatorWebProxy>();
            var entries = input.Split(';');

            foreach (var entry in entries)
            {
                var proxy = ParseSingleProxy(entry);
                if (proxy != null)
                {
                    proxyList.Add(proxy);
                }
            }

            if (proxyList.Count == 0 && entries.Length > 0)
            {
                var proxy = ParseSingleProxy(entries[0]);
                if (proxy != null)
                {
                    proxyList.Add(proxy);
                }
            }

            // Entries keep their input order, so GetProxy receives the first parsable proxy. An
            // input with none gives an empty list.
            return proxyList;
        }
        
        public static bool connectingThroughProxy()
        {
            // Flags start at 0 and the call's return value is not checked, so the answer rests
            // only on the proxy bit in whatever flags the call leaves.
            InternetConnectionState_e connectionState = 0;

            InternetGetConnectedState(ref connectionState, 0);

            bool connectingThroughProxy = false;
            if ((connectionState & InternetConnectionState_e.INTERNET_CONNECTION_PROXY) != 0)
            {
                connectingThroughProxy = true;
            }
            else
            {
                connectingThroughProxy = false;
            }
            return connectingThroughProxy;
        }

        private static PelvatorWebProxy ParseSingleProxy(string entry)
        {
            // Both separators split at once: http=proxyhost:8080 gives three parts and
            // proxyhost:8080 gives two, and each yields host proxyhost and port 8080. Any other
            // part count, or a non-numeric port, returns null.
            var parts = entry.Split(new[] { '=', ':' });
            if (parts.Length == 2 || parts.Length == 3)
            {
                var ip = parts.Length == 3 ? parts[1] : parts[0];
                if (int.TryParse(parts[parts.Length - 1], out int port))
                {
                    return new PelvatorWebProxy { Ip = ip, Port = port };
                }
            }
            return null;
        }

        private static string GetSystemProxyTextValue()
        {
            var proxyConfig = new WINHTTP_CURRENT_USER_IE_PROXY_CONFIG();
            // SetLastError on the import lets a failure be reported as a Win32Exception carrying
            // the native error code.
            if (WinHttpGetIEProxyConfigForCurrentUser(ref proxyConfig))
            {
                // The strings that WinHTTP allocates are freed once the proxy is read.
                var proxyUrl = Marshal.PtrToStringUni(proxyConfig.lpszProxy);
                Marshal.FreeHGlobal(proxyConfig.lpszAutoConfigUrl);
                Marshal.FreeHGlobal(proxyConfig.lpszProxy);
                Marshal.FreeHGlobal(proxyConfig.lpszProxyBypass);
                // PtrToStringUni returns null for a zero pointer, so an unset proxy lands in the
                // no-proxy branch.
                if (!string.IsNullOrEmpty(proxyUrl))
                    return "Proxy: " + proxyUrl;
                return "No proxy detected";
            }
            else
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
}
