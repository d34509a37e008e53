/*
 * The maker's second licence check. No answer (isBD) means the check could not be made and should
 * be tried again sooner; only the server's explicit yes passes.
 */
using Newtonsoft.Json.Linq;
using RQLib;
using System;
using ULib;

namespace TALib
{
    public static class PNV
    {
        public static bool CheckLicense(string appName, out bool isBD)
        {
            try
            {
                var response = REST.Request("https://license.example/pnv/api/check?app_name=" + Uri.EscapeDataString(appName));
                var res = JObject.Parse(response.Content);
                isBD = false;
                return (int?)res.SelectToken("error") == 0;
            }
            catch (Exception e)
            {
                LOG.AppendLog("CheckLicense() - " + e.Message);
                isBD = true;
                return false;
            }
        }
    }
}
