using System;
using Microsoft.Win32;
using TorveNix;

namespace ProxyChanger
{
    /// <summary>
    /// ユーザーごとのインターネット設定(HKCU\...\Internet Settings)のプロキシを書き換えます。
    /// ProxyChangerForm.read_currentSettings が読む値と同じものを書きます。
    /// </summary>
    public static class proxyChanger
    {
        const string rkey_inetSettings = "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings";

        /// <summary>
        /// proxyServer: null = プロキシを無効にする, "" = 今のサーバのまま有効にする, それ以外 = そのサーバで有効にする。
        /// proxyOverride: null = 例外リストはそのまま。
        /// useAutoConfigURL: true = autoConfigURL を自動構成に設定, false = 自動構成を外す。
        /// </summary>
        /// <returns>"OK:..." / "NG:..."</returns>
        public static string SetProxy(string proxyServer, string proxyOverride, bool useAutoConfigURL, string autoConfigURL)
        {
            RegistryKey rkey = null;
            try {
                rkey = Registry.CurrentUser.CreateSubKey(rkey_inetSettings);
                if (rkey == null) {
                    return KjString.NG_PREFIX + " ? regkey";
                }
                if (proxyServer == null) {
                    rkey.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                } else {
                    if (proxyServer.Length > 0) {
                        rkey.SetValue("ProxyServer", proxyServer, RegistryValueKind.String);
                    }
                    rkey.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                }
                if (proxyOverride != null) {
                    rkey.SetValue("ProxyOverride", proxyOverride, RegistryValueKind.String);
                }
                if (useAutoConfigURL && KjString.notNOZLS(autoConfigURL)) {
                    rkey.SetValue("AutoConfigURL", autoConfigURL, RegistryValueKind.String);
                } else {
                    rkey.DeleteValue("AutoConfigURL", false);
                }
                rkey.Flush();
                return KjString.OK_PREFIX + (proxyServer == null ? "OFF" : "ON " + rkey.GetValue("ProxyServer", ""));
            } catch (Exception ex) {
                return KjString.NG_PREFIX + ex.Message;
            } finally {
                if (rkey != null) {
                    rkey.Close();
                }
            }
        }
    }
}
