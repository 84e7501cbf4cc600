/*
 * Keeps at most one BPOSData per order in a list loaded lazily from storage.json the first time
 * Records is read. AddData, GetData, RemoveData, RemoveAllData and Save each hold one lock while
 * touching the list. Changes live only in memory until Save writes the whole list back.
 */
using Newtonsoft.Json;
using Resto.Front.Api.V5;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Resto.Front.Api.BonusBagPlugin
{
    /// <summary>
    /// Records by order id, kept in a JSON file in the plugin's data folder. The file is read on
    /// first use and written by Save.
    /// </summary>
    public static class Storage
    {
        private static List<BPOSData> records;
        private static readonly Object lock_object = new Object();

        private static string FileName
        {
            // The path is built again on each access from the integration's data folder.
            get { return Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "storage.json"); }
        }

        private static List<BPOSData> Records
        {
            get
            {
                if (records == null)
                {
                    records = File.Exists(FileName)
                        ? JsonConvert.DeserializeObject<List<BPOSData>>(File.ReadAllText(FileName))
                        : new List<BPOSData>();
                }
                return records;
            }
        }

        public static void AddData(BPOSData data)
        {
            lock (lock_object)
            {
                // Removing first keeps one record per order, so adding for an order that has one
                // replaces it.
                Records.RemoveAll(a => a.order == data.order);
                Records.Add(data);
            }
        }

        /// <summary>
        /// Returns null when the order has no record.
        /// </summary>
        public static BPOSData GetData(Guid order)
        {
            lock (lock_object)
            {
                return Records.FirstOrDefault(a => a.order == order);
            }
        }

        public static void RemoveData(Guid order)
        {
            lock (lock_object)
            {
                Records.RemoveAll(a => a.order == order);
            }
        }

        public static void SetSpend(Guid order)
        {
            // GetData returns the stored object itself, so setting spend here changes the record
            // in the list; the file sees it only after Save.
            var data = GetData(order);
            if (data != null)
                data.spend = 1;
        }

        public static void SetRRN(Guid order, string rrn)
        {
            var data = GetData(order);
            if (data != null)
                data.rrn = rrn;
        }

        /// <summary>
        /// Only the memory is cleared; the file keeps the old records until Save.
        /// </summary>
        public static void RemoveAllData()
        {
            lock (lock_object)
            {
                Records.Clear();
            }
        }

        public static void Save()
        {
            lock (lock_object)
            {
                // The whole file is overwritten with the current list.
                File.WriteAllText(FileName, JsonConvert.SerializeObject(Records));
            }
        }
    }
}
