/*
 * Starts a bonus server with two cards, drives the front through text scripts, and checks slips,
 * server balances and the records in Storage. Ordered builds order 1 and stores its BPOSData; Pay
 * also runs the script to the end. A test that must reach the server wraps its work in using
 * Start(), which disposes the server afterwards. Tests differ in when the server starts relative
 * to the front's commands.
 */
using BonusServer;
using FrontHost;
using Resto.Front.Api.BonusBagPlugin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BonusBagPlugin.Tests
{
    /// <summary>
    /// The jobs that reach the bonus server, run by the front stand-in against the server stand-in
    /// on the url setting's address. Card 1001 holds 500.00, card 1002 nothing.
    /// </summary>
    public class ServerTests
    {
        private static Server Start()
        {
            // Balances are in hundredths, so 50000 prints as 500.00 and 0 means an empty card.
            return new Server("http://localhost:8085/", new Dictionary<string, int> { { "1001", 50000 }, { "1002", 0 } });
        }

        /// <summary>
        /// Makes order 1 of the prices and stores the record that CollectData would for the card;
        /// the commands and popups read the input.
        /// </summary>
        private static Front Ordered(string prices, string card, string input, StringWriter output, bool offline = false)
        {
            Front front = PluginTests.Load(input, output);
            front.Execute("order " + prices);
            // Balance asks the server, so the stored record holds the card's balance when the
            // order was made.
            Storage.AddData(new BPOSData { card_number = card, balance = Balance(card), order = front.Orders[0].Id, offline = offline });
            return front;
        }

        /// <summary>
        /// Runs the script on a new order 1, then unloads; the order stays readable when deleted.
        /// </summary>
        private static Order Pay(string prices, string card, string script, StringWriter output, bool offline = false)
        {
            Front front = Ordered(prices, card, script, output, offline);
            Order order = front.Orders[0];
            front.Run();
            return order;
        }

        private static int Balance(string card)
        {
            // Only the numeric balance is used; the text the call also returns is ignored.
            return BPOS.GetBalance(card, out string text);
        }

        [Fact]
        public void BalancePrintsCardBalanceOrUnknownCard()
        {
            using (Start())
            {
                // Each button 1 reads a card and a blank line, so 1001 gets a balance slip and
                // 9999 gets the warning.
                string output = PluginTests.Run("button 1\n1001\n\nbutton 1\n9999\n");
                // Carriage returns are removed so the multi-line slip matches whatever line ending
                // the output uses.
                Assert.Contains("Slip:\n  | Карта 1001\n  | Баланс: 500.00", output.Replace("\r", ""));
                Assert.Contains("[warning] САКВОЯЖ Бонус: Карта не найдена", output);
            }
        }

        [Fact]
        public void ReportsListSpend()
        {
            using (Start())
            {
                StringWriter output = new StringWriter();
                Pay("800", "1001", "pay 1\n1\nbutton 2\nbutton 3\n", output);
                // Splitting on the report line gives one more piece than there are matches, so the
                // line must appear exactly twice after button 2 and button 3.
                Assert.Equal(2, output.ToString().Split(new[] { "  | Списано: 1 на 500.00" }, StringSplitOptions.None).Length - 1);
                Assert.Contains(" RRN 1 1001 Списано 500.00", output.ToString());
            }
        }

        /// <summary>
        /// The item is what the server took, less what keeps min_sum (1) to pay, and never below 0.
        /// </summary>
        [Theory]
        [InlineData("800", 500, "500.00", 0)]
        [InlineData("300 200", 499, "500.00", 0)]
        [InlineData("0.50", 0, "0.50", 49950)]
        public void SpendSetsItemToSpendable(string prices, decimal expected, string taken, int left)
        {
            // Example 800.00 takes the whole 500.00 and leaves 0. For 300 plus 200, 500.00 is
            // taken but the item is 499 so 1 is left to pay. For 0.50, 0.50 is taken, the item
            // clamps to 0, and 50000 - 50 = 49950 is left.
            using (Start())
            {
                StringWriter output = new StringWriter();
                Order order = Pay(prices, "1001", "pay 1\n1\n", output);
                Assert.Equal(expected, order.PaymentList.Single().Sum);
                Assert.Equal("1", Storage.GetData(order.Id).rrn);
                Assert.Contains("  | Списано: " + taken, output.ToString());
                Assert.Equal(left, Balance("1001"));
            }
        }

        [Fact]
        public void EarnAccruesOnCheque()
        {
            using (Start())
            {
                StringWriter output = new StringWriter();
                // Answer 0 chooses earning, so no bonus payment remains and the earn waits for the
                // cheque.
                Order order = Pay("300 200", "1001", "pay 1\n0\ncheque 1\n", output);
                Assert.Empty(order.PaymentList);
                Assert.Equal("1", Storage.GetData(order.Id).rrn);
                string text = output.ToString();
                // The earned line must follow the cheque total; 25.00 on 500.00 raises 50000 to
                // 52500.
                Assert.True(text.IndexOf("  | Начислено: 25.00") > text.IndexOf("  Total 500"));
                Assert.Equal(52500, Balance("1001"));
            }
        }

        [Fact]
        public void RefusedSpendEarnsOnCheque()
        {
            // The spend is run before the server starts, so it cannot reach the server; only the
            // cheque, run after Start, talks to it.
            Front front = Ordered("300 200", "1001", "1\n", new StringWriter());
            front.Execute("pay 1");
            using (Start())
            {
                front.Execute("cheque 1");
                front.Run();
                Assert.Equal(52500, Balance("1001"));
            }
        }

        /// <summary>
        /// Return payment, order deletion and removing the bonus payment each give a spend back.
        /// </summary>
        [Theory]
        [InlineData("return 1")]
        [InlineData("delete 1")]
        [InlineData("unpay 1")]
        public void SpendIsReversed(string command)
        {
            using (Start())
            {
                Order order = Pay("300 200", "1001", "pay 1\n1\n" + command + "\n", new StringWriter());
                // A reversed spend removes the order's record and returns the card to its full
                // 50000.
                Assert.Null(Storage.GetData(order.Id));
                Assert.Equal(50000, Balance("1001"));
            }
        }

        [Fact]
        public void RefusedReturnThrowsAndKeepsRecord()
        {
            using (Start())
            {
                StringWriter output = new StringWriter();
                Front front = Ordered("300 200", "1001", "1\n", output);
                Guid id = front.Orders[0].Id;
                front.Execute("pay 1");
                // The stored rrn is replaced with one the server did not issue in this test, so
                // the return is refused.
                Storage.SetRRN(id, "99");
                front.Execute("return 1");
                front.Run();
                Assert.Contains("Failed: Возврат неуспешен", output.ToString());
                Assert.Equal("99", Storage.GetData(id).rrn);
                // After the refusal the bonus payment is still on the order.
                Assert.Single(front.Orders[0].PaymentList);
            }
        }

        /// <summary>
        /// A zero balance, a dismissed chooser and an offline record each delete the bonus payment,
        /// spend nothing and earn on the cheque.
        /// </summary>
        [Theory]
        [InlineData("1002", "1", false)]
        [InlineData("1001", "", false)]
        [InlineData("1001", "1", true)]
        public void PaymentItemDeletedWithoutSpend(string card, string answer, bool offline)
        {
            using (Start())
            {
                StringWriter output = new StringWriter();
                int before = Balance(card);
                // An empty answer dismisses the chooser, which returns -1.
                Order order = Pay("300 200", card, "pay 1\n" + answer + "\ncheque 1\n", output, offline);
                Assert.Empty(order.PaymentList);
                // Each case still earns 2500 on the 500.00 cheque.
                Assert.Equal(before + 2500, Balance(card));
                // An offline record never shows the chooser, so its prompt appears only for online
                // records.
                Assert.Equal(!offline, output.ToString().Contains("Выберите действие"));
            }
        }

        [Fact]
        public void GenerateDocSplitsLines()
        {
            // Mixed endings (\r\n, \n\r and a trailing \n) still give exactly three lines and no
            // empty element.
            XElement doc = Resto.Front.Api.BonusBagPlugin.BonusBagPlugin.GenerateDoc("a\r\nb\n\rc\n");
            Assert.Equal(new[] { "a", "b", "c" }, doc.Elements("left").Select(a => a.Value));
        }
    }
}
