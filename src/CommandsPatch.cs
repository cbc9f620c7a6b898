/*
 * Implements the "selnovia" console command, which picks an action from its first argument and
 * runs it in order. License subcommands run first, even without a local player. Then the license
 * gate, a local-player check, and the seat and grave tools follow, with grave doing its own admin
 * check. Next come subcommands open to anyone, then an admin gate, then host and admin tools.
 * Spawning goes through Spawn and SpawnAt. Callers set pending aspect, shiny or gene values on
 * Aspects and Genes just before spawning. SpawnAt resets the pending aspect and genes when the
 * prefab name is unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Selnovia
{
    /// <summary>Console commands for testing.</summary>
    public class CoreCommands : ConsoleCommand
    {
        /// <summary>
        /// The word typed at the console. The first argument after it selects the subcommand
        /// handled in Run.
        /// </summary>
        public override string Name => "selnovia";
        /// <summary>
        /// Printed when the subcommand matches no branch. It names only some of the subcommands Run
        /// handles.
        /// </summary>
        public override string Help => "give [n] | spawn <prefab> [level] [aspect] [shiny] | test | weaken | aspects | zoo [prefab|clear] [shiny] | special | xp <n> | level <n> | friend <n> | always [on|off]";

        /// <summary>
        /// Adds a fresh instance to Jotunn's CommandManager. The console does not know the command
        /// until this runs.
        /// </summary>
        public static void Register() =>
            CommandManager.Instance.AddConsoleCommand(new CoreCommands());

        public override void Run(string[] args)
        {
            // With no arguments the subcommand defaults to "test". Bare "selnovia" therefore hands
            // out cores and spawns two creatures, once the license, player and admin checks pass.
            // Lowercasing makes only the subcommand case-insensitive; later words such as "clear",
            // "disband" or "shiny" in zoo are compared as typed.
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "test";

            // License commands work before the license check, also on a
            // dedicated server's console ("selnovia license new").
            if (sub == "license")
            {
                // Defaults to "status". Any second word other than "new" also prints the status.
                string job = args.Length > 1 ? args[1].ToLowerInvariant() : "status";
                if (job == "new")
                {
                    // Everything after "new" is rejoined with single spaces as the note. For
                    // example "license new spare pc" gives the note "spare pc"; with nothing after
                    // "new" the note is empty.
                    string note = args.Length > 2 ? string.Join(" ", args, 2, args.Length - 2) : "";
                    Console.instance.Print(License.Issue(note));
                }
                else
                {
                    // Reports whether the license is active, its status text, and whether
                    // MasterPrivatePath found a path.
                    Console.instance.Print("Selnovia is " + (License.Active ? "on" : "OFF") + ": " + License.Status
                        + ". Master key on this PC: " + (License.MasterPrivatePath() != null ? "yes" : "no") + ".");
                }
                return;
            }

            // Every subcommand other than license stops here when the license is inactive.
            if (!License.Active)
            {
                Console.instance.Print("Selnovia is switched off here (no license).");
                return;
            }

            // All later subcommands need a local player. A console with no player in a world stops
            // here.
            Player p = Player.m_localPlayer;
            if (p == null) { Console.instance.Print("Load into a world first."); return; }

            // Seat tuning needs no admin rights.
            if (sub == "seat")
            {
                // The whole args array is passed on, including "seat" at index 0, and the returned
                // text is printed.
                Console.instance.Print(SeatTuning.Command(args));
                return;
            }

            // The grave drill (admins only) makes you count as a stranger on
            // your own machine, so you can raise your own ghost.
            if (sub == "grave")
            {
                // Uses SkyIsland.IsAdminHere, not the isAdmin value computed further down.
                if (!SkyIsland.IsAdminHere())
                {
                    Console.instance.Print("Admins only.");
                    return;
                }
                // A toggle: each run flips the flag.
                GraveGuard.TestStranger = !GraveGuard.TestStranger;
                Console.instance.Print(GraveGuard.TestStranger
                    ? "Graves: you now count as a stranger (press Use on a grave three times to raise its ghost). Run again to stop."
                    : "Graves: back to normal.");
                return;
            }

            // True when this instance is the server or AdminNet.IsAdmin is set, and false when
            // ZNet.instance is null. It is only enforced at the gate further down, so navy through
            // guilds run for anyone with a license.
            bool isAdmin = ZNet.instance != null && (ZNet.instance.IsServer() || AdminNet.IsAdmin);

            // navy, skyisland and wisp pass the full args array to their handler and print the
            // text it returns.
            if (sub == "navy")
            {
                Console.instance.Print(EnemyShips.Command(args));
                return;
            }
            if (sub == "skyisland")
            {
                Console.instance.Print(SkyIsland.Command(args));
                return;
            }

            if (sub == "wisp")
            {
                Console.instance.Print(MythicWisps.Command(args));
                return;
            }

            if (sub == "mythic")
            {
                MythicProbe.Run();
                return;
            }

            if (sub == "objects")
            {
                // Counts the networked objects around you.
                float radius = args.Length > 1 && float.TryParse(args[1], out float r) ? r : 60f;
                // Maps prefab name to the number of networked views within the radius. The radius
                // defaults to 60 m when the argument is missing or does not parse.
                var counts = new Dictionary<string, int>();
                int total = 0;
                int awake = 0;
                var awakeKinds = new Dictionary<string, int>();
                Vector3 at = p.transform.position;
                // Finds every ZNetView in the scene in no set order, so the cost grows with the
                // number of loaded objects, not with the radius.
                var views = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None);
                for (int i = 0; i < views.Length; i++)
                {
                    ZNetView v = views[i];
                    if (v == null) continue;
                    // Compares squared distances, which avoids a square root per object. A 60 m
                    // radius is tested against 3600.
                    if ((v.transform.position - at).sqrMagnitude > radius * radius) continue;
                    string name = Utils.GetPrefabName(v.gameObject);
                    // Increment-or-insert: a name seen for the first time starts at 1.
                    counts[name] = counts.TryGetValue(name, out int c) ? c + 1 : 1;
                    total++;
                    // Physics bodies that are still awake.
                    Rigidbody rb = v.GetComponent<Rigidbody>();
                    // Kinematic bodies are skipped because they are moved by code, not by the
                    // physics simulation. A sleeping body is at rest.
                    if (rb != null && !rb.isKinematic && !rb.IsSleeping())
                    {
                        awake++;
                        awakeKinds[name] = awakeKinds.TryGetValue(name, out int ac) ? ac + 1 : 1;
                    }
                }
                // Shows the 15 most common prefabs. Equal counts come out in no fixed order.
                Console.instance.Print($"{total} objects within {radius:0} m, {awake} physics bodies awake. Most common:");
                foreach (var kv in counts.OrderByDescending(k => k.Value).Take(15))
                    Console.instance.Print($"  {kv.Value} x {kv.Key}");
                if (awake > 0)
                {
                    Console.instance.Print("Moving physics bodies:");
                    foreach (var kv in awakeKinds.OrderByDescending(k => k.Value).Take(8))
                        Console.instance.Print($"  {kv.Value} x {kv.Key}");
                }
                // The same summary goes to the plugin log, with the player's x and z rounded to
                // whole metres.
                Plugin.Log.LogInfo($"objects near ({at.x:0}, {at.z:0}): {total} total, {awake} awake; top: " +
                    string.Join(", ", counts.OrderByDescending(k => k.Value).Take(15).Select(k => $"{k.Value} {k.Key}")) +
                    (awake > 0 ? "; moving: " + string.Join(", ", awakeKinds.OrderByDescending(k => k.Value).Take(8).Select(k => $"{k.Value} {k.Key}")) : ""));
                return;
            }

            if (sub == "wardlog")
            {
                // Only sends the request. The log itself is not printed by this branch.
                Protection.AskLog();
                Console.instance.Print("Asking the server for the ward log...");
                return;
            }

            if (sub == "guilds")
            {
                foreach (var g in Guilds.All)
                    Console.instance.Print($"[{g.Tag}] {g.Name}: {g.Members.Count} members, led by {g.Leader?.Name}");
                if (Guilds.All.Count == 0) Console.instance.Print("No guilds.");
                return;
            }

            // Everything below is for the host or server admins.
            if (!isAdmin)
            {
                Console.instance.Print("Host or server admins only.");
                return;
            }

            if (sub == "guild")
            {
                // Needs the exact lowercase word "disband" and a tag. The tag is sent as typed and
                // only shown uppercased.
                if (args.Length >= 3 && args[1] == "disband")
                {
                    Guilds.Act("admin_disband", args[2], "");
                    Console.instance.Print("Disbanding [" + args[2].ToUpperInvariant() + "]...");
                    return;
                }
                Console.instance.Print("selnovia guild disband <tag>");
                return;
            }

            if (sub == "zoo")
            {
                if (args.Length > 1 && args[1] == "clear")
                {
                    // Removes zoo creatures within 60 m of the player and prints how many were
                    // removed.
                    Console.instance.Print($"Removed {Zoo.Clear(p.transform.position, 60f)} zoo creatures.");
                    return;
                }
                // The prefab defaults to Boar when there is no second word or it is "shiny". Shiny
                // is on if "shiny" appears anywhere after index 0, so both "zoo Wolf shiny" and
                // "zoo shiny" work.
                string prefab = args.Length > 1 && args[1] != "shiny" ? args[1] : "Boar";
                bool shiny = Array.IndexOf(args, "shiny") > 0;
                int n = 0;
                // Walks the enum by value from Fire to Arcane inclusive, so it includes every
                // member whose value lies between them.
                for (Aspect a = Aspect.Fire; a <= Aspect.Arcane; a++)
                {
                    // Slots are 2π/10, or 36 degrees, apart. With n = 0 the offset is (sin 0, 0,
                    // cos 0) = +z; with n = 1 it is rotated 36 degrees.
                    float ang = n * Mathf.PI * 2f / 10f;
                    Vector3 off = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                    // Set again before each spawn so every creature in the ring gets its own
                    // aspect with the same shiny flag.
                    Aspects.PendingAspect = a;
                    Aspects.PendingShiny = shiny;
                    // Each creature stands 9 m out and 1 m up at full health, with no level set.
                    // Zoo.Mark receives null if the prefab is unknown.
                    Zoo.Mark(SpawnAt(p, prefab, p.transform.position + off * 9f + Vector3.up, 1f));
                    n++;
                }
                Console.instance.Print("Spawned one of each aspect in a ring, standing still (Fire first, clockwise). 'selnovia zoo clear' removes them.");
                return;
            }

            if (sub == "always")
            {
                // With no second word the setting toggles. Any word other than "on" turns it off.
                bool on = args.Length < 2 ? !Plugin.AlwaysCapture.Value : args[1] == "on";
                Plugin.AlwaysCapture.Value = on;
                Console.instance.Print("AlwaysCapture = " + on.ToString());
                return;
            }
            if (sub == "give")
            {
                // The count defaults to 5. The tier defaults to 2 and is clamped to
                // 1..CoreTiers.All.Count, so 0 becomes 1 and a number above the count becomes the
                // last tier.
                int n = args.Length > 1 && int.TryParse(args[1], out int v) ? v : 5;
                int tier = args.Length > 2 && int.TryParse(args[2], out int t) ? Mathf.Clamp(t, 1, CoreTiers.All.Count) : 2;
                // "all" fails int.TryParse, so tier keeps its default, but this branch returns
                // before tier is used.
                if (args.Length > 2 && args[2].ToLowerInvariant() == "all")
                {
                    // One of every tier.
                    foreach (CoreTier tt in CoreTiers.All)
                        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(tt.Prefab), n);
                    Console.instance.Print($"Gave {n} of every core tier");
                    return;
                }
                // Tiers are numbered from 1 on the command line, hence the -1 index.
                CoreTier ct = CoreTiers.All[tier - 1];
                p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(ct.Prefab), n);
                Console.instance.Print($"Gave {n} {ct.Name}");
            }
            else if (sub == "spawn")
            {
                if (args.Length < 2) { Console.instance.Print("selnovia spawn <prefab> [level] [aspect] [shiny]"); return; }
                // The level defaults to 1. Spawn calls SetLevel only above 1, so level 1 keeps the
                // prefab's own level.
                int level = args.Length > 2 && int.TryParse(args[2], out int lv) ? lv : 1;
                if (args.Length > 3)
                {
                    // Parsing ignores case. Aspect.None is rejected and answered with the list of
                    // names.
                    if (!Enum.TryParse(args[3], true, out Aspect asp) || asp == Aspect.None)
                    {
                        // Skips the first enum name and prints the next ten.
                        Console.instance.Print("Aspects: " + string.Join(", ", Enum.GetNames(typeof(Aspect)), 1, 10));
                        return;
                    }
                    Aspects.PendingAspect = asp;
                    // Shiny counts only as the fifth word. Without an aspect word the pending
                    // values are left as they were.
                    Aspects.PendingShiny = args.Length > 4 && args[4].ToLowerInvariant() == "shiny";
                }
                Spawn(p, args[1], level, 6f);
            }
            else if (sub == "level" || sub == "xp")
            {
                // Grants XP to or sets the level of your companions nearby,
                // so edge cases can be tested quickly.
                if (args.Length < 2 || !float.TryParse(args[1], out float amount))
                { Console.instance.Print("selnovia xp <amount> | selnovia level <n>"); return; }
                // Counts companions that pass IsMine and stand within 30 m of the player.
                int done = 0;
                foreach (Character c in Companions.Snapshot())
                {
                    if (!Progression.IsMine(c)) continue;
                    if (Vector3.Distance(c.transform.position, p.transform.position) > 30f) continue;
                    // Ownership is claimed before each ZDO write or XP change on that creature.
                    c.m_nview.ClaimOwnership();
                    if (sub == "xp")
                        Progression.ApplyXp(c, amount / Mathf.Max(0.01f, Plugin.XpMultiplier.Value)); // cancels the XP multiplier
                    else
                    {
                        // The cast truncates and the clamp keeps 1..MaxLevel, so "level 3.7" sets
                        // 3. XP resets to 0, max health is recomputed for the new level, and then
                        // evolution is tried.
                        c.m_nview.GetZDO().Set(Progression.ZLevel, Mathf.Clamp((int)amount, 1, Progression.MaxLevel));
                        c.m_nview.GetZDO().Set(Progression.ZXp, 0f);
                        c.SetupMaxHealth();
                        Progression.TryEvolve(c);
                    }
                    done++;
                }
                Console.instance.Print($"Updated {done} of your companions within 30 m");
            }
            else if (sub == "friend")
            {
                if (args.Length < 2 || !float.TryParse(args[1], out float affection))
                { Console.instance.Print("selnovia friend <0-100>"); return; }
                foreach (Character c in Companions.Snapshot())
                {
                    if (!Progression.IsMine(c)) continue;
                    if (Vector3.Distance(c.transform.position, p.transform.position) > 30f) continue;
                    c.m_nview.ClaimOwnership();
                    // Affection is clamped to 0..100, so 150 is stored as 100.
                    c.m_nview.GetZDO().Set(Progression.ZFriend, Mathf.Clamp(affection, 0f, 100f));
                }
                Console.instance.Print("Friendship set");
            }
            else if (sub == "alpha")
            {
                // Spawns an alpha of the given prefab with two random traits.
                if (args.Length < 2) { Console.instance.Print("selnovia alpha <prefab>"); return; }
                var want = new List<Trait>();
                // Draws random traits, rare ones included, until two distinct ones are collected.
                // Duplicates are discarded and drawn again.
                while (want.Count < 2)
                {
                    Trait x = Genes.RandomTrait(allowRare: true);
                    if (!want.Contains(x)) want.Add(x);
                }
                // The gene data is set just before Spawn. SpawnAt clears it if the prefab name is
                // unknown.
                Genes.SetPending(new Genes.Data { Alpha = true, Traits = Genes.Join(want) });
                Spawn(p, args[1], 1, 6f);
            }
            else if (sub == "breed")
            {
                // Finishes any running Soul Shrine breeding nearby now.
                int done = 0;
                foreach (SoulShrine s in UnityEngine.Object.FindObjectsByType<SoulShrine>(FindObjectsSortMode.None))
                {
                    if (Vector3.Distance(s.transform.position, p.transform.position) > 15f) continue;
                    // Shrines without a ZDO, or whose start stamp is 0, are skipped as not
                    // breeding.
                    ZDO z = s.GetComponent<ZNetView>()?.GetZDO();
                    if (z == null || z.GetLong(SoulShrine.ZStart, 0L) == 0L) continue;
                    // Backdates the start by BreedSeconds plus one second. For example, with the
                    // time at 5000 and BreedSeconds at 600, the start becomes 4399, so more than
                    // the full breeding time has passed.
                    z.Set(SoulShrine.ZStart, (long)(ZNet.instance.GetTimeSeconds() - SoulShrine.BreedSeconds) - 1L);
                    done++;
                }
                Console.instance.Print(done > 0
                    ? $"{done} shrine(s) will finish within 3 s."
                    : "No breeding Soul Shrine within 15 m (place two cores in one first).");
                return;
            }
            else if (sub == "spawners")
            {
                // Describes the spawners within 80 m.
                foreach (string line in WorldRespawn.DescribeSpawners(p.transform.position, 80f))
                    Console.instance.Print(line);
            }
            else if (sub == "respawn")
            {
                // Defaults to "status". The lowercased word goes to WorldRespawn.Command, and its
                // reply is printed.
                string job = args.Length > 1 ? args[1].ToLowerInvariant() : "status";
                Console.instance.Print(WorldRespawn.Command(job));
            }
            else if (sub == "parts")
            {
                // Logs the part sizes of creatures nearby into LogOutput.log.
                int n = 0;
                foreach (Character c in Companions.Snapshot())
                {
                    // Only non-player characters within 30 m that carry an AspectHolder are logged
                    // and counted.
                    if (c.IsPlayer()) continue;
                    if (Vector3.Distance(c.transform.position, p.transform.position) > 30f) continue;
                    AspectHolder ah = c.GetComponent<AspectHolder>();
                    if (ah == null) continue;
                    ah.LogParts("now");
                    n++;
                }
                Console.instance.Print($"Logged part sizes of {n} creatures to LogOutput.log");
            }
            else if (sub == "special")
            {
                // Makes the special of creatures nearby ready at once.
                int n = 0;
                foreach (Character c in Companions.Snapshot())
                {
                    // Uses the same filter as parts, 30 m and an AspectHolder, whether or not the
                    // creature is tamed.
                    if (c.IsPlayer()) continue;
                    if (Vector3.Distance(c.transform.position, p.transform.position) > 30f) continue;
                    AspectHolder ah = c.GetComponent<AspectHolder>();
                    if (ah == null) continue;
                    ah.ForceSpecialReady();
                    n++;
                }
                Console.instance.Print($"{n} creatures will use their special as soon as they're fighting and in range");
            }
            else if (sub == "aspects")
            {
                // The aspect and current protections of each creature nearby.
                foreach (Character c in Companions.Snapshot())
                {
                    if (c.IsPlayer()) continue;
                    // Wider 40 m radius. Prints each creature's aspect, a shiny mark, and the
                    // damage modifier for eight damage types.
                    if (Vector3.Distance(c.transform.position, p.transform.position) > 40f) continue;
                    Aspect a = Aspects.Get(c, out bool shiny);
                    var m = c.m_damageModifiers;
                    Console.instance.Print($"{Utils.GetPrefabName(c.gameObject)}: {a}{(shiny ? " (shiny)" : "")}  " +
                        $"fire {m.m_fire} frost {m.m_frost} light {m.m_lightning} poison {m.m_poison} spirit {m.m_spirit} " +
                        $"blunt {m.m_blunt} slash {m.m_slash} pierce {m.m_pierce}");
                }
            }
            else if (sub == "test")
            {
                // five cores, a weakened boar and a weakened greydwarf a few metres away
                p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CB_SoulCore"), 5);
                // Spawns a Boar 10 m and a Greydwarf 14 m ahead of the player, each at 20% of max
                // health.
                Spawn(p, "Boar", 1, 10f, 0.2f);
                Spawn(p, "Greydwarf", 1, 14f, 0.2f);
                Console.instance.Print("Test: 5 Soul Cores, a weakened Boar and Greydwarf (20% hp). Equip a core and left-click to throw.");
            }
            else if (sub == "weaken")
            {
                int n = 0;
                foreach (Character c in Companions.Snapshot())
                {
                    // Players and tamed creatures are skipped, so only wild ones within 20 m are
                    // affected.
                    if (c.IsPlayer() || c.IsTamed()) continue;
                    if (Vector3.Distance(c.transform.position, p.transform.position) > 20f) continue;
                    c.m_nview.ClaimOwnership();
                    // Sets health to a fifth of max. A creature already below that is raised to
                    // 20%.
                    c.SetHealth(c.GetMaxHealth() * 0.2f);
                    n++;
                }
                Console.instance.Print($"Weakened {n} creatures within 20 m to 20% health");
            }
            else Console.instance.Print(Help);
        }

        /// <summary>
        /// Options offered for completion. Subcommands missing from this list still run when typed.
        /// </summary>
        public override List<string> CommandOptionList() => new List<string>
        {
            "give", "spawn", "test", "weaken", "always", "aspects", "zoo", "wardlog", "special",
            "xp", "level", "friend", "respawn", "spawners", "alpha", "breed", "seat"
        };

        /// <summary>
        /// Places the creature dist metres in front of the player and 1 m up, then sets its level
        /// and reports it.
        /// </summary>
        private static void Spawn(Player p, string prefabName, int level, float dist, float health = 1f)
        {
            Character ch = SpawnAt(p, prefabName, p.transform.position + p.transform.forward * dist + Vector3.up, health);
            // Nothing is set or printed when SpawnAt returns null.
            if (ch != null && level > 1) ch.SetLevel(level);
            if (ch != null) Console.instance.Print($"Spawned {prefabName} lvl {level} ({Aspects.Get(ch)})");
        }

        private static Character SpawnAt(Player p, string prefabName, Vector3 pos, float health)
        {
            // An unknown name prints a message, resets the pending aspect and gene data, and
            // returns null.
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Console.instance.Print("No prefab " + prefabName);
                Aspects.PendingAspect = Aspect.None;
                Genes.ClearPending();
                return null;
            }
            // Rotates the creature toward the player along the ground. Under 0.1 m horizontally
            // (squared 0.01) it uses identity, since LookRotation of a near-zero vector has no
            // direction.
            Vector3 face = p.transform.position - pos;
            face.y = 0f;
            var ch = UnityEngine.Object.Instantiate(prefab, pos, face.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(face) : Quaternion.identity).GetComponent<Character>();
            // A health factor below 1 scales max health, so 0.2 gives 20%. A factor of 1 leaves
            // the prefab's health untouched.
            if (ch != null && health < 1f) ch.SetHealth(ch.GetMaxHealth() * health);
            // Returns null when the instantiated object has no Character component.
            return ch;
        }
    }
}
