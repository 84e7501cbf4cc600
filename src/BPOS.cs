/*
 * Every public call goes through Call, which serializes an anonymous object to UTF-8 JSON, posts
 * it with a 30-second timeout and parses the whole reply as a JObject. A WebException is logged
 * and replaced by a reply that holds only code -501, so text and rrn then come back null.
 * GetBalance folds the code into its result, Payment and CashBack return the code beside their out
 * values, and both report calls share GetReport.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.V5;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Resto.Front.Api.BonusBagPlugin
{
    /// <summary>
    /// Client of the bonus server. Each call posts JSON to Settings.url + the call's name and reads
    /// {code, text, rrn, balance}; a negative code is an error, sums are in hundredths.
    /// </summary>
    public static class BPOS
    {
        public static int GetBalance(string card, out string text)
        {
            JObject answer = Call("balance", new { card });
            text = (string)answer["text"];
            int code = (int)answer["code"];
            // The balance is read only after the code is checked, because casting a missing field
            // to int throws; a failed call returns its negative code, e.g. -1 for an unknown card.
            return code < 0 ? code : (int)answer["balance"];
        }

        /// <summary>
        /// Operation 0 earns bonuses on the bill, operation 1 spends them.
        /// </summary>
        public static int Payment(string card, int operation, Guid order, Bill bill, out string text, out string rrn, out int balance)
        {
            JObject answer = Call("payment", new { card, operation, order, bill });
            text = (string)answer["text"];
            rrn = (string)answer["rrn"];
            // A reply without balance, such as the -501 one, gives 0 through the nullable cast
            // instead of throwing.
            balance = (int?)answer["balance"] ?? 0;
            return (int)answer["code"];
        }

        public static int CashBack(string rrn, string card, out string text)
        {
            JObject answer = Call("cashback", new { rrn, card });
            text = (string)answer["text"];
            return (int)answer["code"];
        }

        public static string Report(DateTime from, DateTime to)
        {
            return GetReport("report", from, to);
        }

        public static string ReportSummary(DateTime from, DateTime to)
        {
            return GetReport("reportsummary", from, to);
        }

        public static string GetErrorMessageString(int code)
        {
            // Codes not listed here, 0 included, give an empty string.
            switch (code)
            {
                case -1:
                    return "Карта не найдена";
                case -2:
                    return "Операция не найдена или уже отменена";
                case -501:
                    return "Нет связи с сервером";
                default:
                    return "";
            }
        }

        private static string GetReport(string name, DateTime from, DateTime to)
        {
            JObject answer = Call(name, new { from, to });
            int code = (int)answer["code"];
            return code < 0 ? GetErrorMessageString(code) : (string)answer["text"];
        }

        /// <summary>
        /// A server that does not answer gives code -501.
        /// </summary>
        private static JObject Call(string name, object body)
        {
            try
            {
                // The call name is appended to the configured url with no separator, so the url
                // must end where the name should start, e.g. with a slash.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Properties.Settings.Default.url + name);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                // The 30000 ms limit covers GetRequestStream and GetResponse; running out throws a
                // WebException, which the catch turns into -501.
                request.Timeout = 30000;
                byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                // GetResponse also throws WebException for an HTTP error status such as 404, so
                // those end as -501 too.
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    // A body that is not a JSON object makes JObject.Parse throw a
                    // JsonReaderException, which the catch does not take.
                    return JObject.Parse(reader.ReadToEnd());
                }
            }
            catch (WebException em)
            {
                PluginContext.Log.Error(em.Message);
                return new JObject { ["code"] = -501 };
            }
        }
    }
}
