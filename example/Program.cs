// Example host: does MelonLoader's and BONELAB's part for the mods in <game folder>/Mods, driven by
// one command a line on standard input. See README.md for the commands.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

// A wait command runs whole frames of this length: wait 0.5 gives Math.Round(0.5 / (1/60)) = 30
// steps, and wait 0.01 rounds 0.6 up to one step.
const float FrameSeconds = 1f / 60f;

string gameFolder = args.Length > 0 ? args[0] : "game";
// Creating game/Mods also creates the game folder, so SetCurrentDirectory finds it, and the
// relative paths Mods and GameAudio then resolve inside it.
Directory.CreateDirectory(Path.Combine(gameFolder, "Mods"));
Directory.SetCurrentDirectory(gameFolder);
// The level is built before any mod is created, so its objects already exist when mods start.
StandInLevel.Load();

if (Directory.Exists("GameAudio"))
{
    // Only files ending in .wav or .mp3, in any case, go to the audio import library; a file that
    // throws is reported and skipped, and the rest still load.
    foreach (string file in Directory.GetFiles("GameAudio").Where(f => Regex.IsMatch(f, @"\.(wav|mp3)$", RegexOptions.IgnoreCase)))
    {
        try
        {
            AudioImportLib.API.LoadAudioClip(Path.GetFullPath(file), true);
        }
        catch (Exception exception)
        {
            Console.WriteLine($"Skipped {file}: {exception.Message}");
        }
    }
}

foreach (string file in Directory.GetFiles("Mods", "*.dll"))
{
    // An assembly without MelonInfo stays loaded but gives no mod; creating the named type runs
    // the MelonMod constructor, which registers it with MelonHost.
    MelonInfoAttribute info = Assembly.LoadFrom(Path.GetFullPath(file)).GetCustomAttribute<MelonInfoAttribute>();
    if (info != null)
    {
        Activator.CreateInstance(info.SystemType);
        Console.WriteLine($"Loaded {info.Name} {info.Version}");
    }
}

// Iterates a copy, so a mod that changes the mod list during OnInitializeMelon does not break the
// loop.
foreach (MelonMod mod in MelonHost.LoadedMods.ToArray())
{
    mod.OnInitializeMelon();
}

string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + line);
    // Splits at the first space: press Options > Volume gives the command press and the argument
    // Options > Volume. An empty line leaves an empty command, which the first case skips.
    string[] words = line.Trim().Split(' ', 2);
    string argument = words.Length > 1 ? words[1].Trim() : string.Empty;
    if (words[0] == "quit")
    {
        break;
    }

    switch (words[0])
    {
        case "":
            break;
        case "menu":
            PrintPage(Page.Root, 0);
            break;
        case "press":
            Press(argument);
            break;
        // A wait or hit whose argument does not parse as a number, with '.' as the decimal point,
        // matches no case and is reported as unknown.
        case "wait" when float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds):
            for (int frame = 0; frame < Math.Round(seconds / FrameSeconds); frame++)
            {
                MelonHost.Step(FrameSeconds);
            }

            break;
        case "lookat":
            LookAt(argument);
            break;
        case "hit" when float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out float damage):
            Player_Health health = Player.RigManager.GetComponent<Player_Health>();
            health.TAKEDAMAGE(damage);
            Console.WriteLine(Invariant($"Player health {health.curr_Health:0.0}"));
            break;
        case "unload":
            Hooking.RaiseLevelUnloaded();
            break;
        case "scene":
            PrintScene();
            break;
        default:
            Console.WriteLine($"Unknown command: {line.Trim()}");
            break;
    }
}

MelonHost.Shutdown();
return 0;

// Removes rich-text tags, so <b>Music</b> becomes Music; menu names are printed and matched in
// this form.
static string Plain(string name) => Regex.Replace(name, "<[^>]*>", string.Empty);

static string Invariant(FormattableString text) => FormattableString.Invariant(text);

static void PrintPage(Page page, int depth)
{
    foreach (Element element in page.Elements)
    {
        string value = element is BoolElement toggle ? (toggle.Value ? " [on]" : " [off]") : string.Empty;
        Console.WriteLine($"{new string(' ', depth * 2)}{Plain(element.Name)}{value}");
        if (element is Page subPage)
        {
            PrintPage(subPage, depth + 1);
        }
    }
}

static void Press(string path)
{
    Element element = Page.Root;
    // Walks down from the root, one name per '>' step, taking the first element with that plain
    // name. A step below a non-page gives null through the as cast, so it is reported like a
    // missing name.
    foreach (string name in path.Split('>').Select(n => n.Trim()))
    {
        element = (element as Page)?.Elements.FirstOrDefault(e => Plain(e.Name) == name);
        if (element == null)
        {
            Console.WriteLine($"No menu element at: {path}");
            return;
        }
    }

    // Toggles report their new state after the press, function entries run with nothing printed,
    // and a page is not pressed.
    switch (element)
    {
        case BoolElement toggle:
            toggle.Press();
            Console.WriteLine($"{Plain(toggle.Name)}: {(toggle.Value ? "on" : "off")}");
            break;
        case FunctionElement function:
            function.Press();
            break;
        default:
            Console.WriteLine($"{path} is a page");
            break;
    }
}

static void LookAt(string name)
{
    // With several objects of that name, the first one FindObjectsOfType returns is used.
    GameObject target = UnityEngine.Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == name);
    if (target == null)
    {
        Console.WriteLine($"No object named {name}");
        return;
    }

    Transform head = Player.Head;
    head.rotation = Quaternion.LookRotation(target.transform.position - head.position, Vector3.up);
}

static void PrintScene()
{
    foreach (GameObject gameObject in UnityEngine.Object.FindObjectsOfType<GameObject>())
    {
        // Each object lists only the components on itself, since its children are listed as
        // objects of their own; other component types, such as the Transform, add nothing.
        string shown = string.Concat(gameObject.GetComponentsInChildren<Component>(true)
            .Where(c => c.gameObject == gameObject)
            .Select(c => c switch
            {
                SpriteRenderer renderer => $", sprite {renderer.sprite?.name}",
                TMP_Text text => $", text \"{text.text}\" {text.color}",
                UnityEngine.UI.Text text => $", text \"{text.text}\" {text.color}",
                Volume volume => Invariant($", volume weight {volume.weight:0.00}"),
                AudioSource source => Invariant($", audio {source.clip?.name} volume {source.volume:0.00} {(source.isPlaying ? "playing" : "stopped")}"),
                BehaviourBaseNav npc => $", NPC {npc.locoState} target {(npc.Target != null ? npc.Target.name : "none")}",
                Player_Health health => Invariant($", health {health.curr_Health:0.0}"),
                _ => string.Empty
            }));
        Console.WriteLine($"{gameObject.name} at {gameObject.transform.position}{shown}");
    }

    Console.WriteLine(Invariant($"Music volume {Audio3dManager.audio_Music:0.00}"));
}
