using FrontHost;
using Resto.Front.Api.BonusBagPlugin;
using Resto.Front.Api.V5.Data.Common;
using Resto.Front.Api.V5.Data.Orders;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BonusBagPlugin.Tests
{
    /// <summary>
    /// The plug-in loaded by the front stand-in; Storage is static, so every load shares one data folder.
    /// </summary>
    public class PluginTests
    {
        /// <summary>
        /// This folder is the same for every test and every AppDomain, so files left by one test
        /// are seen by the next. A test that needs a file absent deletes it first.
        /// </summary>
        public static readonly string DataPath = Path.Combine(Path.GetTempPath(), "bonusbag-tests");

        /// <summary>
        /// Returns before Run, so that Storage, which is static and filled by the load, can be
        /// seeded before the scripted commands act on it.
        /// </summary>
        public static Front Load(string input, StringWriter output)
        {
            Front front = new Front(DataPath, new StringReader(input), output);
            front.Load();
            return front;
        }

        public static string Run(string input)
        {
            StringWriter output = new StringWriter();
            Load(input, output).Run();
            return output.ToString();
        }

        [Fact]
        public void LoadRegistersButtonsAndPaymentSystem()
        {
            StringWriter output = new StringWriter();
            Front front = Load("buttons\n", output);
            // PaymentType is static on the plug-in class and is already set once Load returns.
            Assert.Equal("BonusBag", Resto.Front.Api.BonusBagPlugin.BonusBagPlugin.PaymentType.Name);
            front.Run();
            // The "4." entry with no "5." entry pins the list to exactly four buttons. The last
            // check means that ending the run reported no failed unload.
            Assert.Contains("4. САКВОЯЖ Бонус - проверка карты", output.ToString());
            Assert.DoesNotContain("5. ", output.ToString());
            Assert.DoesNotContain("Unload failed", output.ToString());
        }

        [Fact]
        public void SessionOpeningWritesDate()
        {
            // Deleting the file first means the read below can only pass if opening the session
            // wrote it again.
            File.Delete(Path.Combine(DataPath, "date"));
            Run("open\n");
            DateTime opened = DateTime.Parse(File.ReadAllText(Path.Combine(DataPath, "date")));
            // Allows up to a minute between the write and this check.
            Assert.True((DateTime.Now - opened).TotalMinutes < 1);
        }

        [Fact]
        public void SessionClosingClearsStorage()
        {
            StringWriter output = new StringWriter();
            Front front = Load("close\n", output);
            Guid order = Guid.NewGuid();
            // Seeded after the load and before "close" runs, so closing must remove an entry that
            // is really present.
            Storage.AddData(new BPOSData { card_number = "1001", order = order });
            front.Run();
            Assert.Null(Storage.GetData(order));
            // Checks the file on disk as well as the in-memory Storage.
            Assert.DoesNotContain(order.ToString(), File.ReadAllText(Path.Combine(DataPath, "storage.json")));
        }

        [Fact]
        public void StorageLastsToNextLoad()
        {
            StringWriter output = new StringWriter();
            Front front = Load("", output);
            Guid order = Guid.NewGuid();
            // "7" is only a marker that the next load must read back.
            Storage.AddData(new BPOSData { card_number = "1001", order = order, rrn = "7" });
            front.Run();

            // The next load runs in a new domain, as the front loads a plug-in afresh.
            AppDomain domain = AppDomain.CreateDomain("next load", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The order id crosses the domain boundary as a string, and the rrn comes back the
                // same way.
                domain.SetData("order", order.ToString());
                domain.DoCallBack(NextLoad);
                Assert.Equal("7", domain.GetData("rrn"));
            }
            finally
            {
                // Unloading in finally drops the domain even when the assertion fails.
                AppDomain.Unload(domain);
            }
        }

        private static void NextLoad()
        {
            Front front = Load("", new StringWriter());
            // The new domain starts with fresh statics, so this entry can only come from the file
            // the first load saved. A missing entry gives a null rrn, and the assertion fails
            // instead of throwing here.
            BPOSData data = Storage.GetData(Guid.Parse((string)AppDomain.CurrentDomain.GetData("order")));
            AppDomain.CurrentDomain.SetData("rrn", data?.rrn);
            front.Run();
        }

        [Fact]
        public void OrderWatcherRaisesDeletions()
        {
            // The load sets the static PaymentType used by the payment below.
            Load("", new StringWriter());
            OrderWatcher watcher = new OrderWatcher();
            List<string> raised = new List<string>();
            watcher.OnOrderDeleted += (s, e) => raised.Add("order " + e.Number);
            watcher.OnPaymentTypeDeleted += (s, e) => raised.Add("payment " + e.Number);
            Order order = new Order { Number = 1 };
            order.PaymentList.Add(new Payment { Type = Resto.Front.Api.BonusBagPlugin.BonusBagPlugin.PaymentType });

            // An update with a plug-in payment records the order in OrderWatcher.Orders.
            watcher.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated));
            Assert.Contains(order.Id, OrderWatcher.Orders);
            order.PaymentList.Clear();
            watcher.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated));
            // The repeated update must add no second "payment 1", so the deletion is raised once.
            // "order 1" is raised only by the Removed event.
            watcher.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated));
            watcher.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Removed));
            Assert.Equal(new[] { "payment 1", "order 1" }, raised);
        }

        [Fact]
        public void BalanceWarnsWithoutCardOrServer()
        {
            // The first button press gets an empty line, so no card is read. The second gets card
            // 1001 with no server reachable. Each press must produce its own warning.
            string output = Run("button 1\n\nbutton 1\n1001\n");
            Assert.Contains("[warning] САКВОЯЖ Бонус: Карта не считана", output);
            Assert.Contains("[warning] САКВОЯЖ Бонус: Нет связи с сервером", output);
        }
    }
}
