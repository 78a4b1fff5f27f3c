using System;
using System.Collections.Generic;
using System.Diagnostics;
using TheGreatGame.Client.View;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Ai;
using TheGreatGame.Sim.Economy;
using UnityEngine;

namespace TheGreatGame.Client
{
    // Owns the single running world.
    /// <summary>
    /// The sim runs at 180 s per day at x1.
    /// </summary>
    public sealed class GameSession : MonoBehaviour
    {
        public static GameSession Instance { get; private set; }
        public World World { get; private set; }

        /// <summary>Seconds per simulated day at x1.</summary>
        public const float SecondsPerDay = 180f;
        public event Action DayPassed;
        public event Action Reset;

        float _dayProgress;

        /// <summary>Fractional day, for the atmosphere.</summary>
        public float DayFraction
        {
            get => _dayProgress;
            set => _dayProgress = Mathf.Clamp01(value);
        }

        /// <summary>Simulated days of counters kept for the month-ago comparison.</summary>
        const int HistoryDays = 30;

        readonly Dictionary<Settlement, ILord> _bots = new Dictionary<Settlement, ILord>();
        readonly Queue<SettlementCounters> _history = new Queue<SettlementCounters>();
        readonly Queue<float> _treasury = new Queue<float>();

        /// <summary>
        /// The player's market prices, one array per day indexed by resource. `PriceHistory` reads from this.
        /// </summary>
        readonly List<float[]> _prices = new List<float[]>();
        /// <summary>Days of prices kept.</summary>
        public const int PriceHistoryDays = 180;
        public IReadOnlyList<float[]> PriceHistory => _prices;

        public Settlement Player { get; private set; }
        public LordBot Steward { get; private set; }
        public int SpeedIndex = 1;
        /// <summary>
        /// SpeedIndex indexes this array, and 0 pauses the sim.
        /// </summary>
        public static readonly float[] Speeds = { 0f, 1f, 2f, 4f, 8f };

        void Awake()
        {
            Instance = this;
            NewGame(42);
        }

        public void NewGame(ulong seed)
        {
            World = Scenarios.ThreeLords(seed);
            _bots.Clear();
            foreach (var s in World.Settlements) _bots[s] = s.Lord;
            Steward = null;
            Player = null;
            // By default the player takes the last settlement in the list.
            TakeOver(World.Settlements[World.Settlements.Count - 1]);
            _dayProgress = Atmosphere.DayFractionFor(0.30f);
        }

        /// <summary>Put a settlement under the player's hand, giving the former one back to its lord.</summary>
        public void TakeOver(Settlement s)
        {
            // Hands the previous settlement back to the bot recorded in NewGame. This requires
            // Player to be a key in _bots.
            if (Player != null) Player.Lord = _bots[Player];
            Player = s;
            Steward = LordBot.Steward();
            // A fresh steward starts with only the always-off duties.
            StewardRules(false);
            s.Lord = Steward;
            // The history, treasury and price series describe the previous settlement, so they
            // start over.
            _history.Clear(); _treasury.Clear(); _prices.Clear();
            Reset?.Invoke();
        }

        /// <summary>A steward's standing orders: never laws, army, raids or epochs; wages, stores, leases and construction only if asked.</summary>
        public void StewardRules(bool rules)
        {
            var m = Steward.Manages;
            m.Laws = m.Army = m.Raids = m.Epochs = false;
            m.Wages = m.Stores = m.Leases = m.Construction = rules;
        }

        /// <summary>What this settlement looked like a month ago (null until then).</summary>
        public SettlementCounters MonthAgo => _history.Count > 0 ? _history.Peek() : null;
        public int HistoryLength => _history.Count;
        public float TreasuryMonthAgo => _treasury.Count > 0 ? _treasury.Peek() : Player.Treasury;

        void Update()
        {
            _dayProgress += Time.deltaTime * Speeds[SpeedIndex] / SecondsPerDay;
            // At most eight simulated days per frame, so a slow frame cannot trigger an unbounded
            // burst of steps.
            for (int i = 0; i < 8 && _dayProgress >= 1f; i++) { _dayProgress -= 1f; Step(); }
            // Whatever is left after the loop is clamped to one day, so excess days are dropped
            // rather than carried. At x8 a day takes 22.5 s, so eight steps in one frame only
            // happens after a long stall.
            _dayProgress = Math.Min(_dayProgress, 1f); // never carry a backlog of days
        }

        /// <summary>Wall-clock milliseconds for the last simulated step.</summary>
        public float StepMs { get; private set; }

        public void Step()
        {
            var clock = Stopwatch.StartNew();
            // The snapshot is taken before World.Step, so the queue holds the state at the start
            // of each day.
            _history.Enqueue(Player.Counters.Copy());
            _treasury.Enqueue(Player.Treasury);
            // Both queues grow and shrink together, so MonthAgo and TreasuryMonthAgo always peek
            // at the same day. Once full, the front entry is from 30 steps back.
            while (_history.Count > HistoryDays) { _history.Dequeue(); _treasury.Dequeue(); }
            World.Step();
            StepMs = (float)clock.Elapsed.TotalMilliseconds;
            var day = new float[ResourceInfo.Count];
            foreach (var r in ResourceInfo.All) day[(int)r] = Player.Market.Price(r);
            _prices.Add(day);
            // Keeps at most PriceHistoryDays entries, dropping the oldest day.
            if (_prices.Count > PriceHistoryDays) _prices.RemoveAt(0);
            DayPassed?.Invoke();
        }
    }
}
