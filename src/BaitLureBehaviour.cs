/*
 * Runs on each dropped bait item and, about once a second, decides on the ZDO owner whether to
 * spawn the trophy's creature nearby. Every client within range shows status text built from the
 * same replicated ZDO values. The ZDO holds the spawn start time, last spawn time and running
 * spawn total, so the wait, cadence and budget stay with the networked object rather than with
 * whoever owns it. The list of live spawned creatures lives only in this component on the owner.
 * Tick resolves the creature, applies the interior and biome gate, runs RunAttraction on the owner
 * and RunDisplay locally; HandleInteract handles hold-to-discard.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CreatureBait
{
    /// <summary>
    /// Bait lure. After <c>BaitAcclimationTimeValue</c> seconds, one attempt per
    /// <c>CreatureAttractionCadenceValue</c> seconds spawns
    /// <c>min(AttractionMultiplier, remaining budget)</c> creatures, capped by
    /// <c>MaximumActiveCreaturesValue</c> (budget does not carry over).
    /// Tick (~1s): ownership, biome gate, spawn attempt, local status messages.
    /// The bait is removed when its attraction budget is spent (silent),
    /// or when a player holds the interaction key on it.
    /// </summary>
    internal sealed class BaitLureBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Times are stored as UTC DateTime ticks (100 ns units) of wall-clock time. A value of 0
        /// means not set yet.
        /// </summary>
        private const string ZdoKeySpawnTime = "CreatureBait_SpawnTime";
        private const string ZdoKeyLastSpawn = "CreatureBait_LastSpawn";
        private const string ZdoKeyTotalSpawns = "CreatureBait_TotalSpawns";

        // Hold-to-discard tuning: repeated interact calls accumulate hold time;
        // a gap longer than HoldGapResetSeconds restarts the hold.
        private const float HoldToRemoveSeconds = 0.6f;
        /// <summary>
        /// Example: interact repeats every 0.1 s add up until 0.6 s discards the bait, while a
        /// pause longer than 0.4 s starts the count again.
        /// </summary>
        private const float HoldGapResetSeconds = 0.4f;

        /// <summary>
        /// Upper bound in metres of the spawn search ray; the lower bound comes from configuration.
        /// </summary>
        private const float MaxSpawnDistance = 128f;
        /// <summary>Local player must be within this range to see the bait's status messages.</summary>
        private const float MessageRadius = 128f;
        private const float TickSeconds = 1f;

        private ItemDrop _item;
        private ZNetView _nview;

        private GameObject _characterPrefab;
        private Character _characterTemplate;
        private string _trophyName;

        /// <summary>
        /// Ticks are scheduled on realtime. Awake adds a random offset so many baits spread their
        /// ticks across the second.
        /// </summary>
        private float _nextTickRealtime;
        private double _lastMessageRealtime;
        /// <summary>
        /// -1 means no baseline yet, so the first total a client observes is recorded and not
        /// announced as new spawns.
        /// </summary>
        private long _lastSeenTotal = -1;

        // Cached biome check.
        private bool _biomeOk;
        private bool _inInterior;
        private bool _biomeValid;
        private Vector3 _lastBiomePos;
        private int _lastBiomeGen = -1;

        // Hold-to-discard accumulation.
        private float _holdStart;
        private float _lastHoldInteract;

        /// <summary>
        /// Creatures spawned here, counted against the active cap. The list is not stored in the
        /// ZDO, so it starts empty for a new owner or a reloaded object.
        /// </summary>
        private readonly List<Character> _spawned = new List<Character>();

        private void Awake()
        {
            _item = GetComponent<ItemDrop>();
            _nview = GetComponent<ZNetView>();
            _nextTickRealtime = Time.realtimeSinceStartup + UnityEngine.Random.Range(0f, TickSeconds);
        }

        private void Update()
        {
            if (Time.realtimeSinceStartup < _nextTickRealtime) return;
            // The next tick is scheduled before Tick runs, so even an exception leaves a
            // one-second gap. Errors are logged instead of escaping Update.
            _nextTickRealtime = Time.realtimeSinceStartup + TickSeconds;
            try { Tick(); }
            catch (Exception ex) { CreatureBaitPlugin.Log?.LogError($"[CreatureBait] BaitLureBehaviour tick error: {ex}"); }
        }

        private void Tick()
        {
            if (_item == null || _nview == null || !_nview.IsValid()) return;

            // Only real bait drops attract creatures and show "attracting" lines.
            if (ZNet.instance == null || _item == null ||
                !BaitItems.IsBaitPrefab(TrophyCatalog.StripCloneSuffix(gameObject.name)))
            {
                return;
            }

            CreatureBaitConfig settings = CreatureBaitPlugin.Settings;
            if (settings == null || !settings.EnableValue) return;

            EnsureResolved();
            // Without a resolvable creature prefab and Character component, the bait neither
            // spawns nor shows messages.
            if (_characterPrefab == null || _characterTemplate == null) return;

            ZDO zdo = _nview.GetZDO();
            if (zdo == null) return;

            // --- Owner work: biome + spawn ---
            if (_nview.IsOwner())
            {
                // Only the owner evaluates the biome for spawning and writes the ZDO counters, so
                // the spawn total has a single writer.
                EnsureBiome();
                if (_biomeOk) RunAttraction(zdo, settings);
            }
            else if (zdo.GetOwner() == 0L)
            {
                // An unowned bait is claimed, so this peer runs attraction from its next tick on.
                _nview.ClaimOwnership();
            }

            // --- Every client (ZDO fields replicate): status messages for any bait in range ---
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Compares squared distances, so the limit is 128² rather than 128.
            if ((player.transform.position - transform.position).sqrMagnitude > MessageRadius * MessageRadius) return;

            // Non-owners need the biome result for display; the cache keeps the owner from
            // recomputing it twice.
            EnsureBiome();
            RunDisplay(zdo, settings, _biomeOk, _inInterior);
        }

        private void EnsureBiome()
        {
            // Recompute only when the bait moved or the configuration generation changed.
            Vector3 pos = transform.position;
            int gen = RecipeConfig.Generation;
            if (_biomeValid && gen == _lastBiomeGen &&
                (pos - _lastBiomePos).sqrMagnitude <= 1f) return;
            // Interiors always fail the gate. Elsewhere the catalog decides whether the trophy's
            // creature belongs at this position.
            _inInterior = Character.InInterior(pos);
            _biomeOk = !_inInterior && TrophyCatalog.OriginatesAt(_trophyName, pos);
            _lastBiomePos = pos;
            _lastBiomeGen = gen;
            _biomeValid = true;
        }

        private void RunAttraction(ZDO zdo, CreatureBaitConfig settings)
        {
            // Wall-clock UTC time is shared by all peers, so a new owner continues the same
            // timers.
            long now = DateTimeOffset.UtcNow.UtcTicks;

            long spawnTime = zdo.GetLong(ZdoKeySpawnTime, 0L);
            // RunAttraction runs only when the biome is valid, so acclimation starts on the first
            // owner tick in a valid biome, not at the drop.
            if (spawnTime == 0L) { zdo.Set(ZdoKeySpawnTime, now); spawnTime = now; }
            double elapsedSinceSpawn = (now - spawnTime) / (double)TimeSpan.TicksPerSecond;
            if (elapsedSinceSpawn < settings.BaitAcclimationTimeValue) return;

            long lastSpawn = zdo.GetLong(ZdoKeyLastSpawn, 0L);
            double elapsedSinceLast = (now - lastSpawn) / (double)TimeSpan.TicksPerSecond;
            // lastSpawn 0 means nothing has spawned yet, so the first attempt after acclimation
            // skips the cadence wait.
            if (lastSpawn != 0L && elapsedSinceLast < settings.CreatureAttractionCadenceValue) return;

            int lifetime = settings.BaitLifetimeAttractionsValue;
            long totalSpawns = zdo.GetLong(ZdoKeyTotalSpawns, 0L);
            // Once the budget is spent, remaining is zero or negative, which makes batch
            // non-positive below.
            int remaining = (int)(lifetime - totalSpawns);

            // Worked case: multiplier 3, remaining 2, maximum active 4 with 3 alive. batch =
            // min(3,2) = 2, then it is capped to 4-3 = 1.
            int cap = settings.MaximumActiveCreaturesValue - CountAliveAndPrune();
            int batch = Mathf.Min(settings.AttractionMultiplierValue, remaining);
            if (batch > cap) batch = cap;
            // Returning here leaves lastSpawn unchanged, so the next tick tries again as soon as
            // room frees up.
            if (batch <= 0) return;

            // Cadence gate is consumed for this attempt only (no carry-over of multiplier).
            zdo.Set(ZdoKeyLastSpawn, now);

            int spawnedNow = 0;
            for (int i = 0; i < batch; i++)
            {
                GameObject instance = TrySpawnOne();
                // Stops at the first placement that fails. The rest of the batch is dropped, not
                // carried to a later attempt.
                if (instance == null) break;

                Character c = instance.GetComponent<Character>();
                if (c != null)
                {
                    // Roll a star level for the spawned creature and apply it.
                    int level = StarRoll.RollLevel(settings, Heightmap.FindBiome(instance.transform.position), instance.transform.position);
                    // A level of 1 or below is left as spawned.
                    if (level > 1) c.SetLevel(level);
                    _spawned.Add(c);
                }
                // Counts every instance toward the budget, even one without a Character that is
                // not tracked against the active cap.
                spawnedNow++;
            }

            if (spawnedNow > 0)
            {
                long newTotal = totalSpawns + spawnedNow;
                zdo.Set(ZdoKeyTotalSpawns, newTotal);

                // With the budget reached, the bait destroys itself through ConsumeBait.
                if (newTotal >= lifetime)
                {
                    CreatureBaitPlugin.Log?.LogDebug($"[CreatureBait] {gameObject.name} reached its attraction budget ({newTotal}); consuming Bait.");
                    ConsumeBait();
                }
            }
            else
            {
                CreatureBaitPlugin.Log?.LogDebug($"[CreatureBait] No valid attraction spot near {gameObject.name} this attempt.");
            }
        }

        private void RunDisplay(ZDO zdo, CreatureBaitConfig settings, bool biomeOk, bool inInterior)
        {
            // No messages indoors; outside the bait's biome only a throttled "Invalid biome" line.
            if (inInterior) return;
            if (!biomeOk)
            {
                // Clearing the baseline means the next valid-biome tick records the total instead
                // of announcing it.
                _lastSeenTotal = -1;
                ShowThrottled("Invalid biome...", BaitMessageType.InWorld);
                return;
            }

            // Valid biome — remaining = budget left.
            long spawnTime = zdo.GetLong(ZdoKeySpawnTime, 0L);
            long totalSpawns = zdo.GetLong(ZdoKeyTotalSpawns, 0L);
            // With no spawn time the owner has not started the timer yet, so only the baseline is
            // recorded.
            if (spawnTime == 0L)
            {
                _lastSeenTotal = totalSpawns;
                return;
            }

            int lifetime = settings.BaitLifetimeAttractionsValue;
            int remaining = (int)Math.Max(0L, lifetime - totalSpawns);

            double elapsed = (DateTimeOffset.UtcNow.UtcTicks - spawnTime) / (double)TimeSpan.TicksPerSecond;
            int acclimate = settings.BaitAcclimationTimeValue;
            if (elapsed < acclimate)
            {
                // Example: 12.3 s elapsed of 30 gives ceil(17.7) = 18 s; it never shows less than
                // 1.
                int left = (int)Math.Ceiling(acclimate - elapsed);
                if (left < 1) left = 1;
                _lastSeenTotal = totalSpawns;
                BaitMessenger.ShowLocal(transform.position, $"Scent is dispersing... {left}s", BaitMessageType.InWorld);
                return;
            }

            // Attracted message when this client sees the spawn total go up.
            if (_lastSeenTotal >= 0 && totalSpawns > _lastSeenTotal)
            {
                BaitMessageType type = settings.AttractedNotificationLocationValue;
                // A None location suppresses only this message; the baseline below still advances.
                if (type != BaitMessageType.None)
                {
                    // delta covers every spawn since this client's last look, so three spawns seen
                    // at once read "Bait attracted 3 ...".
                    long delta = totalSpawns - _lastSeenTotal;
                    string creature = CreatureName();
                    string gained = delta > 1
                        ? $"Bait attracted {delta} {creature}"
                        : $"Bait attracted {creature}";
                    BaitMessenger.ShowLocal(transform.position, $"{gained}... {remaining} left...", type);
                }
            }
            _lastSeenTotal = totalSpawns;

            // The periodic "Attracting" line appears at most every 5 s. It shares its timestamp
            // with ShowThrottled.
            if (Time.realtimeSinceStartupAsDouble - _lastMessageRealtime >= TickSeconds * 5)
            {
                _lastMessageRealtime = Time.realtimeSinceStartupAsDouble;
                BaitMessenger.ShowLocal(transform.position, $"Attracting...{remaining} left...", BaitMessageType.InWorld);
            }
        }

        private string CreatureName()
        {
            // Falls back in order: the Character's m_name, which ShowLocal localizes, then the
            // prefab name, then the trophy name.
            string name = _characterTemplate != null ? _characterTemplate.m_name : null;
            if (string.IsNullOrEmpty(name))
                name = _characterPrefab != null ? _characterPrefab.name : _trophyName;
            return name;
        }

        /// <summary>Caps messages to once per 5s per world object.</summary>
        private void ShowThrottled(string text, BaitMessageType type)
        {
            if (Time.realtimeSinceStartupAsDouble - _lastMessageRealtime < TickSeconds * 5) return;
            _lastMessageRealtime = Time.realtimeSinceStartupAsDouble;
            BaitMessenger.ShowLocal(transform.position, text, type);
        }

        private int CountAliveAndPrune()
        {
            // Iterates backwards so RemoveAt does not skip entries. The null test also catches
            // destroyed Unity objects.
            for (int i = _spawned.Count - 1; i >= 0; i--)
            {
                Character c = _spawned[i];
                if (c == null || c.IsDead()) _spawned.RemoveAt(i);
            }
            return _spawned.Count;
        }

        /// <summary>
        /// Picks a random direction, walks outward in 2m steps while staying in the
        /// active area, chooses a distance along that ray and instantiates the creature
        /// prefab there if the spot is valid. Up to 10 attempts.
        /// </summary>
        private GameObject TrySpawnOne()
        {
            if (_characterPrefab == null || _characterTemplate == null) return null;
            Vector3 pos = transform.position;
            // Candidates must stay in the active area relative to the bait's own zone.
            Vector2s originSector = ZoneSystem.GetZone(pos);
            // Minimum radius is clamped to one zone width.
            float zone = ZoneSystem.instance != null ? ZoneSystem.instance.m_zoneSize : 64f;
            // Example: a configured 80 with a 64 m zone gives min 64 and max 128.
            float min = Mathf.Min(CreatureBaitPlugin.Settings.MinimumAttractionRadiusValue, zone);
            float max = MaxSpawnDistance;
            if (max < min) max = min;
            for (int attempt = 0; attempt < 10; attempt++)
            {
                Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                Vector3 spawnPos = pos + dir * min;

                // For 64..128 this allows up to 32 steps of 2 m, counting those that stay inside
                // the active area.
                int stepCount = Mathf.CeilToInt((max - min) / 2f);
                int freeSteps = 0;
                for (; freeSteps < stepCount; freeSteps++)
                {
                    Vector3 next = spawnPos + dir * 2f;
                    if (!ZNetScene.InActiveArea(next, originSector)) { freeSteps--; break; }
                    spawnPos = next;
                }
                // Only when there is a range and at least one free step is the distance randomised
                // between min and min + 2*freeSteps; otherwise the walked point is used.
                if (min < max && freeSteps > 0)
                    spawnPos = pos + dir * (min + 2f * UnityEngine.Random.Range(0f, freeSteps));

                // An invalid spot moves on to a new random direction. After 10 failures the method
                // returns null.
                if (IsValidSpawnSpot(spawnPos, originSector))
                {
                    if (ZNetScene.instance == null || ZDOMan.instance == null) return null;

                    GameObject instance = UnityEngine.Object.Instantiate(_characterPrefab, spawnPos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                    if (instance == null) return null;
                    ZNetView nview = instance.GetComponent<ZNetView>();
                    // An instance without a network view or ZDO is destroyed at once, so no
                    // untracked creature is left behind.
                    if (nview == null || nview.GetZDO() == null)
                    {
                        UnityEngine.Object.Destroy(instance);
                        return null;
                    }
                    CreatureBaitPlugin.Log?.LogDebug($"[CreatureBait] Attracted {_characterPrefab.name} at {spawnPos} (bait {gameObject.name}).");
                    return instance;
                }
            }
            return null;
        }

        private bool IsValidSpawnSpot(Vector3 pos, Vector2s originSector)
        {
            if (ZoneSystem.instance == null) return false;
            if (!ZNetScene.InActiveArea(pos, originSector)) return false;

            float ground;
            // A point with no ground height is rejected; otherwise its height is set to the ground
            // before the checks that follow.
            if (!ZoneSystem.instance.GetGroundHeight(pos, out ground)) return false;
            pos.y = ground;

            // Below sea level, only swimmers or flyers can reach the point.
            bool canSwim = _characterTemplate != null && _characterTemplate.m_canSwim;
            bool canFly = _characterTemplate != null && _characterTemplate.m_flying;
            if (pos.y < 30f && !canSwim && !canFly) return false;

            // Rejects points within 20 m of a player-base effect area.
            if (EffectArea.IsPointInsideArea(pos, EffectArea.Type.PlayerBase, 20f) != null) return false;

            return true;
        }

        private void EnsureResolved()
        {
            // Cached after the first success. Until then it retries every tick, for example while
            // the catalog is still filling.
            if (_characterPrefab != null && _characterTemplate != null) return;
            if (_item == null || _item.m_itemData == null) return;

            if (string.IsNullOrEmpty(_trophyName))
            {
                string baitPrefabName = TrophyCatalog.StripCloneSuffix(gameObject.name);
                // Uses the trophy recorded for this bait prefab; if there is none, it falls back
                // to the bait prefab name itself.
                if (!BaitItems.TryGetTrophyForBait(baitPrefabName, out _trophyName) || string.IsNullOrEmpty(_trophyName))
                    _trophyName = baitPrefabName;
            }
            if (!TrophyCatalog.IsReady) TrophyCatalog.Build();

            if (TrophyCatalog.TryGetCharacterPrefab(_trophyName, out GameObject found))
            {
                _characterPrefab = found;
                _characterTemplate = found.GetComponent<Character>();
            }
        }

        /// <summary>
        /// Removes this world Bait instance through ZNetScene.Destroy. Silent — no message.
        /// </summary>
        private void ConsumeBait()
        {
            // Removes the object through ZNetScene rather than Object.Destroy, so the networked
            // instance goes away as well.
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>
        /// Hold-to-discard. Called with hold=false on the initial press (shows the
        /// hint) and hold=true on repeats while the key stays down. After
        /// <see cref="HoldToRemoveSeconds"/> of accumulated holding, ownership is
        /// claimed and the bait is consumed via <see cref="ConsumeBait"/>.
        /// </summary>
        public bool HandleInteract(Humanoid character, bool hold)
        {
            if (!hold)
            {
                // A fresh press resets any earlier hold, so discarding always needs a new
                // continuous hold.
                _holdStart = 0f;
                character?.Message(MessageHud.MessageType.Center, "Hold E to discard bait");
                return true;
            }

            float now = Time.time;
            // A hold starts over when none is running or the gap since the last repeat exceeds 0.4
            // s. For example, 0.5 s between repeats never reaches 0.6 s.
            if (_holdStart <= 0f || now - _lastHoldInteract > HoldGapResetSeconds) _holdStart = now;
            _lastHoldInteract = now;

            if (now - _holdStart >= HoldToRemoveSeconds)
            {
                // Ownership is claimed first, since the interacting player may not own the bait
                // being destroyed.
                if (_nview != null && _nview.IsValid()) _nview.ClaimOwnership();
                character?.Message(MessageHud.MessageType.Center, "Bait discarded");
                ConsumeBait();
            }

            // Returns true in every case, so the interaction counts as handled.
            return true;
        }
    }
}
