// Plays BepInEx's and Unity's part: builds the stand-in world, loads HuntPlugin on a GameObject as
// BepInEx does, runs frames at 60 per second and reads one command per line from standard input.
using System;
using System.Linq;
using System.Reflection;
using HuntMod.Core;
using HuntMod.Runtime;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

const string Help = "commands: wait <seconds> | key <KeyCode> | click <object name> | ui | state | api <member> [args] | world <action> [args] | quit";
// Only --peers N as the first two arguments sets the count: --peers 3 gives 3, while 3 --peers or
// --peers x gives 0.
int peers = args.Length >= 2 && args[0] == "--peers" && int.TryParse(args[1], out int n) ? n : 0;
StandInWorld.Create(peers);
new GameObject("BepInEx_Manager").AddComponent<HuntPlugin>();
StandInFrames.Step();
Console.WriteLine("host ready; " + Help);
// The loop ends on quit or when input closes and ReadLine returns null.
for (string line; (line = Console.ReadLine()) != null;)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        switch (words[0])
        {
            case "quit": return;
            case "wait": StandInFrames.Run(float.Parse(words[1])); break;
            case "key": StandInFrames.Press(Enum.Parse<KeyCode>(words[1], true)); StandInFrames.Step(); break;
            case "click": Click(string.Join(' ', words.Skip(1))); StandInFrames.Step(); break;
            case "ui": PrintUi(); break;
            case "state": PrintState(); break;
            case "api": Console.WriteLine(Call(typeof(HuntApi), words)); break;
            case "world": Console.WriteLine(Call(typeof(StandInWorld), words)); StandInFrames.Step(); break;
            default: Console.WriteLine(Help); break;
        }
    }
    catch (TargetInvocationException error) { Console.WriteLine("failed: " + error.InnerException?.Message); }
    catch (Exception error) when (error is FormatException or IndexOutOfRangeException or ArgumentException or InvalidOperationException or InvalidCastException or OverflowException) { Console.WriteLine(Help); }
}

// Picks the first active Selectable with exactly this name, which may contain spaces. A Button
// fires onClick and a Toggle flips isOn. If no Selectable matches, or the match is some other kind
// of Selectable, it looks for the first active MonoBehaviour of that name that handles pointer
// clicks and sends it a left click. With no match it throws, and the loop prints the help line.
static void Click(string name)
{
    Selectable control = UnityEngine.Object.FindObjectsOfType<Selectable>().FirstOrDefault(s => s.gameObject.activeInHierarchy && s.name == name);
    if (control is Button button) button.onClick.Invoke();
    else if (control is Toggle toggle) toggle.isOn = !toggle.isOn;
    else if (UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().FirstOrDefault(c => c.gameObject.activeInHierarchy && c.name == name && c is IPointerClickHandler) is IPointerClickHandler handler) handler.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
    else throw new ArgumentException("no active button, toggle or click handler named " + name);
}

// Prints one line per active canvas, joining with | the non-blank texts of its active TMP_Text
// children. Canvases without such texts are skipped.
static void PrintUi()
{
    foreach (Canvas canvas in UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.gameObject.activeInHierarchy))
    {
        string[] texts = canvas.GetComponentsInChildren<TMP_Text>(false).Select(t => t.text).Where(t => !string.IsNullOrWhiteSpace(t)).ToArray();
        if (texts.Length > 0) Console.WriteLine("[" + canvas.name + "] " + string.Join(" | ", texts));
    }
}

// Ready and the message print even without a snapshot. Protection and lock are judged at the
// snapshot's ServerTime, while the trace uses PhotonNetwork.Time and shows only on the local
// player's line.
static void PrintState()
{
    HuntSnapshot s = HuntApi.State;
    Console.WriteLine("ready=" + HuntApi.Ready + " message=" + HuntApi.LastMessage);
    if (s == null) { Console.WriteLine("no state"); return; }
    Console.WriteLine($"phase={s.Phase} flowOnly={s.FlowOnly} run={s.Run} round={s.Round} stage={s.Stage} key={s.StageKey} score hunters={s.HunterScore} survivors={s.SurvivorScore} winner={s.Winner}");
    HuntTrace trace = HuntTraceRules.Read(s, PhotonNetwork.LocalPlayer.ActorNumber, PhotonNetwork.Time);
    foreach (HuntPlayer p in s.Players)
        Console.WriteLine($"  actor {p.Actor} {p.Name}: role={p.Role} connected={p.Connected} loaded={p.Loaded} petrify={p.Petrify:0.#} pendingRevive={p.PendingRevive} protected={s.Protected(p.Actor, s.ServerTime)} locked={s.Locked(p.Actor, s.ServerTime)} alliance={p.ActiveHunterAllianceLayers(s.ServerTime)} bond={p.ActiveSurvivorBondLayers(s.ServerTime)} curse={p.DeathCurseTotal:0.#} offers={p.EvolutionOffers.Count}"
            + (p.Actor == PhotonNetwork.LocalPlayer.ActorNumber ? " trace=" + (trace == null ? "none" : $"({trace.Position.X:0.#}, {trace.Position.Y:0.#}, {trace.Position.Z:0.#})") : ""));
}

// words[1] is the member name and the remaining words are its arguments. The first public static
// method with that name and argument count wins. Without one, a property is read, but only when no
// arguments are given. Arguments are parsed into enums case-insensitively or converted with
// Convert.ChangeType, so (int, bool) given "2 true" receives 2 and true.
static string Call(Type type, string[] words)
{
    string[] rest = words.Skip(2).ToArray();
    MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == words[1] && m.GetParameters().Length == rest.Length);
    if (method == null)
    {
        PropertyInfo property = type.GetProperty(words[1], BindingFlags.Public | BindingFlags.Static);
        if (property == null || rest.Length > 0) throw new ArgumentException(words[1]);
        return Show(property.GetValue(null));
    }
    object[] values = method.GetParameters().Select((p, i) => p.ParameterType.IsEnum ? Enum.Parse(p.ParameterType, rest[i], true) : Convert.ChangeType(rest[i], p.ParameterType)).ToArray();
    return Show(method.Invoke(null, values));
}

// A void method's Invoke result is null, so it prints as done.
static string Show(object value) => value is CommandResult r ? (r.Accepted ? "accepted " : "refused ") + r.Code : value == null ? "done" : value.ToString();
