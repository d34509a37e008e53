/*
 * Talks to remote license and analytics services and parses each response body as a JSON object.
 * Key check and key reset send the key and device id as query parameters and treat an error field
 * of 0 as success, returning text through an out parameter. The trial, settings, update and config
 * calls return the parsed object itself. Each method catches exceptions and returns false or null;
 * every method except GetTrialSettings also writes the exception text to LOG.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RQLib;
using System;
using System.Collections.Generic;
using System.Management;
using ULib;

namespace LLib
{
    /// <summary>
    /// ライセンス有効状態
    /// </summary>
    public enum LICENSE_STATUS
    {
        /// <summary>
        /// TRIAL is fixed at 0 and the rest follow as 1 to 4, so any stored numeric value depends
        /// on this order.
        /// </summary>
        TRIAL = 0,
        ACTIVATED,
        EXPIRED,
        FREE,
        UNKNOWN
    }

    /// <summary>
    /// ライセンスキーチェック
    /// </summary>
    public static class LICENSE
    {
        #region Field

        public static string BaseUrl = "https://license.example/update_manager/uploads/";

        #endregion

        /// <summary>
        /// 製品キーの有効性を判定
        /// </summary>
        /// <param name="license">製品キー</param>
        /// <param name="deviceId">デバイスID</param>
        /// <param name="message">コールバックメッセージ</param>
        /// <returns></returns>
        public static bool CheckLicenseKey(string license, string deviceId, out string message)
        {
            string url = "https://license.example/license/api/check_license?key=" + license + "&code2=" + deviceId;

            try
            {
                JObject res = JObject.Parse(REST.Request(url).Content);
                // A missing or null error token casts to null, which never equals 0, so such a
                // response counts as a failure.
                int? error = (int?)res.SelectToken("error");
                if (error == 0)
                {
                    DateTime d;
                    // When exp parses, the message is built from its local-time value in
                    // yyyy-MM-dd HH:mm:ss form; otherwise the server message is used and may be
                    // null.
                    if (DateTime.TryParse((string)res.SelectToken("exp"), out d))
                    {
                        message = $"ライセンスキーは{d.ToLocalTime():yyyy-MM-dd HH:mm:ss}まで有効です";
                    }
                    else
                    {
                        message = (string)res.SelectToken("message");
                    }
                    return true;
                }
                else
                {
                    // The fallback covers failure responses that carry no message field.
                    message = (string)res.SelectToken("message") ?? "不明なエラー";
                    return false;
                }
            }
            catch (Exception e)
            {
                // Request errors and bodies that are not a JSON object both land here; the caller
                // gets only the generic text.
                LOG.AppendLog("CheckLicenseKey() - " + e.Message);
                message = "不明なエラー";
                return false;
            }
        }

        public static JObject CheckTrial(string deviceId, int edition, out string message)
        {
            // Only the machine name is escaped; the device id and edition are inserted as they
            // are.
            string url = $"https://license.example/analytics/api/check_trial?device_id={deviceId}&edition={edition}&pc_name={Uri.EscapeDataString(Environment.MachineName)}";

            try
            {
                JObject res = JObject.Parse(REST.Request(url).Content);
                message = (string)res.SelectToken("message") ?? "不明なエラー";
                // The whole object is returned for the caller to interpret, whatever its error
                // field holds.
                return res;
            }
            catch (Exception e)
            {
                LOG.AppendLog("CheckTrial() - " + e.Message);
                message = "不明なエラー";
                return null;
            }
        }

        /// <summary>
        /// 製品キーのリセット
        /// </summary>
        /// <param name="license">製品キー</param>
        /// <param name="deviceId">デバイスID</param>
        /// <param name="message">コールバックメッセージ</param>
        /// <returns></returns>
        public static bool ResetLicenseKey(string license, string deviceId, out string message)
        {
            string url = "https://license.example/license/api/reset_license?key=" + license + "&code2=" + deviceId;

            try
            {
                JObject res = JObject.Parse(REST.Request(url).Content);
                int? error = (int?)res.SelectToken("error");
                message = (string)res.SelectToken("message") ?? "不明なエラー";
                // Success needs error to be exactly 0; message still carries any server text on
                // failure.
                return error == 0 ? true : false;
            }
            catch (Exception e)
            {
                LOG.AppendLog("ResetLicenseKey() - " + e.Message);
                message = "不明なエラー";
                return false;
            }
        }

        /// <summary>
        /// 体験版アクセス解析
        /// </summary>
        /// <param name="appName">アプリケーション名</param>
        /// <param name="createdAt">作成日時</param>
        /// <returns></returns>
        public static JObject GetTrialSettings(string appName, long createdAt)
        {
            var url = "https://script.google.com/macros/s/YOUR_SCRIPT_ID/exec";
            // The hardware values are read through WMI before the request is sent. The object is
            // then serialized to a JSON string nested under a single data key of the posted body.
            JObject req = new JObject()
            {
                { "app_name", appName },                      // アプリケーション名
                { "computer_name", Environment.MachineName }, // コンピュータ名
                { "disk_id", HWInfo.DiskSerial() },           // ディスクID
                { "cpu_id", HWInfo.CpuId() },                 // CPUID
                { "board_id", HWInfo.BaseId() },              // マザーボードID
                { "bios_id", HWInfo.BiosId() },               // BIOSID
                { "mac", HWInfo.MacId() },                    // MACアドレス
                { "created_at", createdAt },                  // 作成日時
            };

            var data = new Dictionary<string, object>()
            {
                { "data", JsonConvert.SerializeObject(req) }
            };
            try
            {
                // Any request or parse failure returns null without logging.
                return JObject.Parse(REST.Request(url, RestSharp.Method.Post, data, "application/json").Content);
            }
            catch
            {
                return null;
            }
        }

        public static JObject GetUpdate(int edition)
        {
            string url = $"https://license.example/update_manager/api/get_update?edition={edition}";
            try
            {
                // Returns null after logging on failure, so callers must check for null before
                // reading fields.
                return JObject.Parse(REST.Request(url).Content);
            }
            catch (Exception e)
            {
                LOG.AppendLog($"GetUpdate({edition}) - {e.Message}");
                return null;
            }
        }

        public static JObject GetConfig(string deviceId, int edition)
        {
            string url = $"https://license.example/analytics/api/update?device_id={deviceId}&edition={edition}";
            try
            {
                // Same shape as GetUpdate, but the device id is sent as well; the log line shows
                // only the edition.
                return JObject.Parse(REST.Request(url).Content);
            }
            catch (Exception e)
            {
                LOG.AppendLog($"GetConfig({edition}) - {e.Message}");
                return null;
            }
        }
    }
}
