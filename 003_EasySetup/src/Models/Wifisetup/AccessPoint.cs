/*
 * Holds one wireless network's SSID, BSSID, authentication and cipher algorithms, display texts,
 * signal strength and key strings. The parameterless constructor fills placeholders: open
 * authentication, no cipher, RSSI -100, and matching "Open"/"None" texts. The two-argument
 * constructor decodes the SSID as UTF-8 from only the first SSIDLength bytes of the native struct.
 * It then chains into the six-argument constructor with empty texts and RSSI -100.
 */
using System;
using System.Text;

namespace EasySetup.Models.Wifisetup {
    /// <summary>
    /// ネットワークの基本的な情報Keyとkeyﾓｰﾄﾞを保持するクラス。
    /// </summary>
    public class AccessPoint {
        /// <summary>
        /// ネットワークの基本的な情報Keyとkeyﾓｰﾄﾞを保持するクラスの予め用意されている定数
        /// </summary>
        const int DEFAULT_RSSI = -100;

        /// <summary>
        /// デフォルトのコンストラクタ
        /// </summary>
        public AccessPoint() {
            this.BSSID = "000000000000";
            this.SSID = String.Empty;
            this.Security = Wlan.Dot11AuthAlgorithm.IEEE80211_Open;
            this.Encryption = Wlan.Dot11CipherAlgorithm.None;
            this.RSSI = DEFAULT_RSSI;
            // These texts agree with the Open and None enum values set just above, so a fresh
            // instance reads consistently.
            this.NetworkAuthenticationText = "Open";
            this.EncryptionText = "None";
            WEPKey = string.Empty;
            PreSharedKey = string.Empty;
        }

        /// <summary>
        /// アクセスポイントクラスのコンストラクタ
        /// </summary>
        /// <param name="bssid">IEEE 802.11 BSSID。</param>
        /// <param name="network">Wlan.WlanAvailableNetworkﾃﾞｰﾀ構造体</param>
        public AccessPoint(string bssid, Wlan.WlanAvailableNetwork network) : this(bssid, Encoding.UTF8.GetString(network.Dot11Ssid.SSID, 0, (int)network.Dot11Ssid.SSIDLength), network, string.Empty, string.Empty, DEFAULT_RSSI) {
        }

        /// <summary>
        /// アクセスポイントクラスのコンストラクタ
        /// </summary>
        /// <param name="bssid">IEEE 802.11 BSSID。</param>
        /// <param name="network">Wlan.WlanAvailableNetworkﾃﾞｰﾀ構造体</param>
        /// <param name="networkAuthenticationText">ネットワークの認証方式</param>
        /// <param name="encryptionText">暗号化方式</param>
        /// <param name="rssi">受信信号強度</param>
        public AccessPoint(string bssid, string ssid, Wlan.WlanAvailableNetwork network, string networkAuthenticationText, string encryptionText, int rssi) {
            // When reached through the two-argument constructor, both texts arrive empty and the
            // RSSI is -100, so real values must be passed here directly or assigned afterwards.
            this.BSSID = bssid;
            this.SSID = ssid;
            // Only the network's default algorithms are copied; no other field of the struct is
            // read here.
            Security = network.Dot11DefaultAuthAlgorithm;
            Encryption = network.Dot11DefaultCipherAlgorithm;
            NetworkAuthenticationText = networkAuthenticationText;
            EncryptionText = encryptionText;
            this.RSSI = rssi;
            // Both keys start empty whatever the network's security, so they must be assigned
            // before use.
            WEPKey = "";
            PreSharedKey = "";
        }

        /// <summary>
        /// ネットワークSSIDを取得または設定します。
        /// </summary>
        public string SSID { get; set; }

        /// <summary>
        /// ネットワークBSSIDを取得または設定します。
        /// </summary>
        public string BSSID { get; set; }


        /// <summary>
        /// ネットワークの認証方式を取得または設定します。
        /// </summary>
        public Wlan.Dot11AuthAlgorithm Security { get; set; }

        /// <summary>
        /// ネットワークの暗号化方式を取得または設定します。
        /// </summary>
        public Wlan.Dot11CipherAlgorithm Encryption { get; set; }

        /// <summary>
        /// ネットワーク認証WEPKeyを取得または設定します。
        /// </summary>
        public string WEPKey { get; set; }

        /// <summary>
        /// ネットワーク認証WPAPSKを取得または設定します。
        /// </summary>
        public string PreSharedKey { get; set; }

        /// <summary>
        /// ネットワーク受信信号強度を取得または設定します。
        /// </summary>
        public int RSSI { get; set; }
        /// <summary>
        /// No constructor sets these index properties, so they start at 0 until assigned.
        /// </summary>
        public int NetworkAuthIndex { get; set; }
        public int WepEncrptionIndex { get; set; }
        public int EncryptionIndex { get; set; }
        public int WepEncryptionIndexNum { get; set; }
        /// <summary>
        /// These texts are never derived from Security or Encryption; changing one side leaves the
        /// other unchanged.
        /// </summary>
        public string NetworkAuthenticationText { get; set; }
        public string EncryptionText { get; set; }
    }
}
