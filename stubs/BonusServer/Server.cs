// Stand-in for the bonus processing server: cards, balances, operations and reports in memory,
// answered over HTTP as the plug-in's BPOS client calls them. Sums are in hundredths.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace BonusServer
{
    public class Server : IDisposable
    {
        /// <summary>
        /// An earn (0) or a spend (1) on a card, reversed at most once by its RRN.
        /// </summary>
        private class Operation
        {
            public string rrn;
            public string card;
            public int operation;
            public int sum;
            public DateTime time;
            public bool reversed;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly string path;
        private readonly Dictionary<string, int> cards;
        private readonly List<Operation> operations = new List<Operation>();

        /// <summary>
        /// Starts listening on the url at once; cards map a card number to its balance.
        /// </summary>
        public Server(string url, Dictionary<string, int> cards)
        {
            this.cards = cards;
            path = new Uri(url).AbsolutePath;
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>
        /// BonusServer.exe [url] CARD=BALANCE...
        /// </summary>
        public static void Main(string[] args)
        {
            string url = args.Length > 0 && !args[0].Contains("=") ? args[0] : "http://localhost:8085/";
            new Server(url, args.Where(a => a.Contains("=")).Select(a => a.Split('=')).ToDictionary(a => a[0], a => int.Parse(a[1])));
            Console.WriteLine("Bonus server on " + url);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // Closed by Dispose.
                    return;
                }
                JObject answer;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    answer = Answer(context.Request.Url.AbsolutePath.Substring(path.Length), JObject.Parse(reader.ReadToEnd()));
                }
                if (answer == null)
                    context.Response.StatusCode = 404;
                byte[] data = Encoding.UTF8.GetBytes((answer ?? new JObject()).ToString(Formatting.None));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        private JObject Answer(string name, JObject request)
        {
            string card = (string)request["card"];
            switch (name)
            {
                case "balance":
                    return cards.ContainsKey(card) ? Result(null, cards[card], "Карта " + card + "\nБаланс: " + Money(cards[card])) : Code(-1);
                case "payment":
                    return cards.ContainsKey(card) ? Pay(card, (int)request["operation"], (int)request["bill"]["totalSum"]) : Code(-1);
                case "cashback":
                    return CashBack((string)request["rrn"], card);
                case "report":
                case "reportsummary":
                    return Report(name == "reportsummary", (DateTime)request["from"], (DateTime)request["to"]);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Earn adds 5% of the bill and answers the new balance; spend takes what the card holds,
        /// up to the bill, and answers the amount taken.
        /// </summary>
        private JObject Pay(string card, int operation, int totalSum)
        {
            Operation op = new Operation { rrn = (operations.Count + 1).ToString(), card = card, operation = operation, time = DateTime.Now };
            op.sum = operation == 0 ? totalSum * 5 / 100 : Math.Min(cards[card], totalSum);
            cards[card] += operation == 0 ? op.sum : -op.sum;
            operations.Add(op);
            return Result(op.rrn, operation == 0 ? cards[card] : op.sum, Receipt(op));
        }

        private JObject CashBack(string rrn, string card)
        {
            Operation op = operations.FirstOrDefault(a => a.rrn == rrn && a.card == card && !a.reversed);
            if (op == null)
                return Code(-2);
            op.reversed = true;
            cards[card] += op.operation == 0 ? -op.sum : op.sum;
            return Result(rrn, cards[card], "Отмена операции\n" + Receipt(op));
        }

        /// <summary>
        /// The short report gives the count and total of each kind in the period; the full one
        /// first lists each operation. Reversed operations count in no total.
        /// </summary>
        private JObject Report(bool summary, DateTime from, DateTime to)
        {
            List<Operation> period = operations.Where(a => a.time >= from && a.time <= to).ToList();
            StringBuilder text = new StringBuilder((summary ? "Отчет" : "Краткий отчет") + " с " + from + " по " + to + "\n");
            if (summary)
            {
                foreach (Operation op in period)
                    text.AppendLine(op.time.ToString("HH:mm:ss") + " RRN " + op.rrn + " " + op.card + " " + Kind(op.operation) + " " + Money(op.sum) + (op.reversed ? " отменено" : ""));
            }
            for (int kind = 0; kind < 2; kind++)
            {
                List<Operation> done = period.Where(a => a.operation == kind && !a.reversed).ToList();
                text.AppendLine(Kind(kind) + ": " + done.Count + " на " + Money(done.Sum(a => a.sum)));
            }
            return Result(null, 0, text.ToString());
        }

        private string Receipt(Operation op)
        {
            return "Карта " + op.card + "\nRRN " + op.rrn + "\n" + Kind(op.operation) + ": " + Money(op.sum) + "\nБаланс: " + Money(cards[op.card]);
        }

        private static string Kind(int operation)
        {
            return operation == 0 ? "Начислено" : "Списано";
        }

        private static string Money(int sum)
        {
            return (sum / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static JObject Result(string rrn, int balance, string text)
        {
            return new JObject { ["code"] = 0, ["rrn"] = rrn, ["balance"] = balance, ["text"] = text };
        }

        private static JObject Code(int code)
        {
            return new JObject { ["code"] = code };
        }
    }
}
