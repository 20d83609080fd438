using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EltaRen.Core;
using EltaRen.Data;

namespace EltaRen.Evidence
{
    /// <summary>
    /// Items a search can turn up, loaded from evidence-items.xml. A search of the same person always
    /// finds the same things; wanted and supervised people carry contraband more often.
    /// </summary>
    internal static class EvidencePool
    {
        private class PoolItem
        {
            public string Name, Category, Quantity;
            public int Weight;
            public bool Contraband;
        }

        private static List<PoolItem> _items = new List<PoolItem>();

        /// <summary>Loads evidence-items.xml from the plug-in folder; a missing file leaves the pool empty.</summary>
        public static void LoadFrom(string assetsDir)
        {
            var path = Path.Combine(assetsDir, "evidence-items.xml");
            try
            {
                if (!File.Exists(path))
                {
                    Log.Warn($"evidence-items.xml not found at {path} — searches will find nothing extra.");
                    return;
                }
                _items = XDocument.Load(path).Descendants("Item").Select(e => new PoolItem
                {
                    Name = (string)e.Attribute("name") ?? "(unnamed)",
                    Category = (string)e.Attribute("category") ?? "Other",
                    Quantity = (string)e.Attribute("quantity") ?? "1",
                    Weight = Math.Max(1, (int?)e.Attribute("weight") ?? 1),
                    Contraband = ((string)e.Attribute("contraband"))?.ToLowerInvariant() == "true",
                }).ToList();
                Log.Info($"Evidence pool loaded: {_items.Count} item(s), {_items.Count(i => i.Contraband)} contraband.");
            }
            catch (Exception ex) { Log.Error("Failed to load evidence-items.xml.", ex); }
        }

        /// <summary>Zero to three everyday items, plus contraband on a roll the person's status raises.</summary>
        public static List<EvidenceItem> GenerateFor(string pedId, string fullName, DateTime birthday, string source,
            bool wanted, bool onParole, bool onProbation)
        {
            var result = new List<EvidenceItem>();
            var rng = PedRecord.SeededRandom((pedId ?? fullName) + "|" + birthday.ToString("yyyy-MM-dd") + "|evidence");
            var everyday = _items.Where(i => !i.Contraband).ToList();
            var contraband = _items.Where(i => i.Contraband).ToList();
            int count = everyday.Count == 0 ? 0 : rng.Next(0, 4);
            int odds = 15 + (wanted ? 30 : 0) + (onParole || onProbation ? 20 : 0);
            var picks = Enumerable.Range(0, count).Select(_ => Pick(everyday, rng)).ToList();
            if (contraband.Count > 0 && rng.Next(100) < odds) picks.AddRange(Enumerable.Range(0, rng.Next(1, 3)).Select(_ => Pick(contraband, rng)));
            foreach (var p in picks.Distinct())
            {
                result.Add(new EvidenceItem
                {
                    Id = Guid.NewGuid().ToString("N"),
                    PedId = pedId,
                    ItemName = p.Name,
                    Category = p.Category,
                    Quantity = p.Quantity,
                    Source = source,
                    FoundAt = DateTime.Now,
                    Notes = "Found during " + (source ?? "search") + " of " + (fullName ?? "subject"),
                });
            }
            return result;
        }

        private static PoolItem Pick(List<PoolItem> pool, Random rng)
        {
            int roll = rng.Next(pool.Sum(i => i.Weight));
            foreach (var i in pool)
            {
                roll -= i.Weight;
                if (roll < 0) return i;
            }
            return pool[pool.Count - 1];
        }
    }
}
