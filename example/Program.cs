// The host's part, done with the stand-in: loads the plug-ins and the content, starts a run, then
// reads commands, one a line, from the file named on the command line or from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

static class Program
{
    /// <summary>
    /// The survivor made by spawn. It stays null until then, and the Player property turns that
    /// null into a command error.
    /// </summary>
    static CharacterBody player;
    /// <summary>
    /// Every body made by spawn or monster, in creation order. A body's 1-based position is the #
    /// that those commands print and that hurt takes. Destroyed bodies stay in the list, so numbers
    /// never shift.
    /// </summary>
    static readonly List<CharacterBody> bodies = new List<CharacterBody>();

    static int Main(string[] args)
    {
        var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        StandIn.Reset();
        for (string line; (line = input.ReadLine()) != null;)
        {
            line = line.Trim();
            // Blank lines and lines beginning with # are skipped without being echoed.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // The trimmed line is non-empty, so words[0] always exists. A failing command prints
            // one error line and the loop goes on. A CommandException shows only its message; any
            // other exception also shows its type name, as in "error: NullReferenceException:
            // ...".
            try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) { Console.WriteLine("error: " + (e is CommandException ? e.Message : e.GetType().Name + ": " + e.Message)); }
        }
        return 0;
    }

    sealed class CommandException : Exception { public CommandException(string message) : base(message) { } }

    /// <summary>
    /// Parses with the invariant culture, so "1.5" reads the same under any system locale. A
    /// missing word or a word that is not a number becomes a command error that quotes the line.
    /// </summary>
    static float Number(string[] words, int index)
    {
        if (index >= words.Length) throw new CommandException("missing number after '" + string.Join(" ", words) + "'");
        if (!float.TryParse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) throw new CommandException("not a number: " + words[index]);
        return value;
    }
    static Vector3 Point(string[] words, int index) => new Vector3(Number(words, index), Number(words, index + 1), Number(words, index + 2));
    /// <summary>
    /// The point is optional only as a whole. With no word at index it gives fallback, but with one
    /// or two of the three words present, Number throws for the first missing one.
    /// </summary>
    static Vector3 Point(string[] words, int index, Vector3 fallback) => words.Length > index ? Point(words, index) : fallback;
    /// <summary>
    /// Uses Unity's overloaded bool test, so a destroyed survivor also counts as missing.
    /// </summary>
    static CharacterBody Player => player ? player : throw new CommandException("no survivor: use spawn first");
    static IEnumerable<ReadOnlyContentPack> Packs => ContentManager.allLoadedContentPacks;
    static SkillSlot Slot(string[] words)
    {
        if (words.Length < 2 || !Enum.TryParse(words[1], true, out SkillSlot slot) || slot == SkillSlot.None) throw new CommandException("expected primary, secondary, utility or special");
        return slot;
    }
    /// <summary>
    /// Only the exact lowercase words on and off are accepted.
    /// </summary>
    static bool OnOff(string[] words) => words.Length > 1 && words[1] == "on" ? true : words.Length > 1 && words[1] == "off" ? false : throw new CommandException("expected on or off");

    static void Run(string[] words)
    {
        switch (words[0])
        {
            case "load":
                // Refused once any content pack is loaded, so a script can load only once per run.
                if (Packs.Any()) throw new CommandException("already loaded");
                // The R2API plug-in types come first, then each class in the mod's assembly that
                // derives from BaseUnityPlugin and carries BepInPlugin. LoadPlugins then reorders
                // them by their dependencies.
                var plugins = StandIn.R2ApiPlugins.Concat(typeof(Timpanist.Plugin).Assembly.GetTypes()
                    .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && Attribute.IsDefined(t, typeof(BepInPlugin)))).ToList();
                // "load rebindables" also adds the optional rebinding plug-in, so a script can run
                // with it present or absent.
                if (words.Length > 1 && words[1] == "rebindables") plugins.Add(StandIn.RebindablesPlugin);
                StandIn.LoadPlugins(plugins.ToArray());
                StandIn.LoadContent();
                StandIn.StartRun();
                Console.WriteLine("loaded " + Packs.Count() + " content pack(s): " + string.Join(", ", Packs.Select(p => p.identifier)));
                break;
            case "spawn":
                // Uses the first survivor of the first pack that has one. This check comes before
                // the spawned test, so a spawn before load reports the missing load.
                var survivor = Packs.SelectMany(p => p.survivorDefs).FirstOrDefault() ?? throw new CommandException("no survivor loaded: use load first");
                if (player) throw new CommandException("the survivor is already spawned");
                player = StandIn.SpawnSurvivor(survivor, Point(words, 1, Vector3.zero));
                bodies.Add(player);
                Console.WriteLine("spawned #" + bodies.Count + " " + player.name);
                break;
            case "monster":
                if (words.Length < 2) throw new CommandException("expected CommandoBody or ValnetixTimpanistMonsterMaster");
                // CommandoBody is the bare body template built by LegacyResourcesAPI. Any other
                // name must equal a master prefab's name in a loaded pack.
                var prefab = words[1] == "CommandoBody" ? LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody") :
                    Packs.SelectMany(p => p.masterPrefabs).FirstOrDefault(m => m.name == words[1]) ?? throw new CommandException("unknown monster: " + words[1]);
                var monster = StandIn.Spawn(prefab, Point(words, 2, Vector3.zero));
                bodies.Add(monster);
                Console.WriteLine("spawned #" + bodies.Count + " " + monster.name);
                break;
            // Words 1 to 3 give the centre and words 4 to 6 the size; neither point is optional.
            case "wall": StandIn.Wall(Point(words, 1), Point(words, 4)); break;
            case "aim": Player.inputBank.aimDirection = Point(words, 1).normalized; break;
            // Takes x and z only and leaves y at 0, so "move 0 1" walks along +z at the body's
            // move speed.
            case "move": Player.inputBank.moveVector = new Vector3(Number(words, 1), 0f, Number(words, 2)); break;
            case "press": StandIn.Hold(Player, Slot(words), true); break;
            case "release": StandIn.Hold(Player, Slot(words), false); break;
            // Runs Math.Round(seconds / Time.fixedDeltaTime) ticks, so "wait 0" or any time under
            // half a tick advances nothing.
            case "wait": StandIn.Step(Number(words, 1)); break;
            case "focus": StandIn.SetFocus(OnOff(words)); break;
            case "ui": StandIn.SetUIFocus(OnOff(words)); break;
            case "hurt":
                // The cast truncates, so "hurt 2.9 10" hits body #2.
                int n = (int)Number(words, 1);
                // Rejects numbers outside 1..Count and bodies that have been destroyed.
                if (n < 1 || n > bodies.Count || !bodies[n - 1]) throw new CommandException("no body #" + words[1]);
                // A bare hit with no attacker, crit, force or damage type, placed at the body's
                // core. The victim's armour still scales the amount.
                bodies[n - 1].healthComponent.TakeDamage(new DamageInfo { damage = Number(words, 2), position = bodies[n - 1].corePosition });
                break;
            case "console":
                if (words.Length < 2) throw new CommandException("expected a command name");
                // Player is evaluated first, so console needs a spawned survivor even when the
                // command never uses its sender.
                if (!StandIn.RunCommand(words[1], Player)) throw new CommandException("unknown console command: " + words[1]);
                break;
            case "status":
                // Lists every body, including destroyed ones, numbered as hurt expects.
                for (int i = 0; i < bodies.Count; i++) Console.WriteLine(Status(i + 1, bodies[i]));
                break;
            default: throw new CommandException("unknown command: " + words[0]);
        }
    }

    static string Status(int number, CharacterBody body)
    {
        // Unity's null test makes a destroyed body print as gone instead of throwing.
        if (!body) return "#" + number + " (gone)";
        var health = body.healthComponent;
        // A single stack prints the bare buff name; more stacks add the count, so three stacks of
        // a buff named Slow print as "Slowx3".
        var buffs = StandIn.BuffsOf(body).Select(b => b.Key.name + (b.Value > 1 ? "x" + b.Value : ""));
        // Each state machine prints as name:state type, or name:- before its first state is
        // entered.
        var machines = body.GetComponents<EntityStateMachine>().Select(m => m.customName + ":" + (m.state == null ? "-" : m.state.GetType().Name));
        var locator = body.skillLocator;
        // Slots with no GenericSkill or no skill def are left out; the rest show their current
        // stock.
        var skills = new[] { ("primary", locator.primary), ("secondary", locator.secondary), ("utility", locator.utility), ("special", locator.special) }
            .Where(s => s.Item2 && s.Item2.skillDef).Select(s => s.Item1 + ":" + s.Item2.stock);
        return string.Format(CultureInfo.InvariantCulture, "#{0} {1} team={2} health={3:0.##}/{4:0.##} pos={5} armor={6:0.##} speed={7:0.##} buffs=[{8}] machines=[{9}] skills=[{10}]",
            number, body.name, body.teamComponent.teamIndex, health.health, health.fullHealth, body.footPosition, body.armor, body.moveSpeed,
            string.Join(" ", buffs), string.Join(" ", machines), string.Join(" ", skills));
    }
}
