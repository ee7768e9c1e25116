// The example host: plays BepInEx (loading the plug-in), the engine (its frames), the game (its UI
// root and blueprint panel) and the person (keys, mouse, clicks, typing, clipboard) for the
// plug-in, headless, and prints what its window shows. Commands come from standard input, a line each.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Each Do call queues input through Headless, runs exactly one frame and reports only what differs
/// from the previous report. Those earlier values are kept in the three private strings below.
/// </summary>
public sealed class Host
{
    public const string Help = "命令：key KEY…｜mouse X Y｜clip TEXT｜click CAPTION [N]｜type LABEL = TEXT｜read｜set SECTION KEY = VALUE｜panel｜（空行：一帧）｜quit";
    public readonly BaseUnityPlugin Plugin;
    public readonly UIBlueprintInspector Panel;
    /// <summary>
    /// The last blocker, preview and clipboard texts reported. They start empty, so the first
    /// report always prints the blocker line ("挡板：隐藏" differs from ""). An empty preview or
    /// clipboard stays silent.
    /// </summary>
    private string _clipboard = "", _blocker = "", _preview = "";

    /// <summary>Starts the engine anew, sets up the game's UI, and loads the plug-in class by its [BepInPlugin] as BepInEx's chainloader does.</summary>
    public Host(bool openPanel = true)
    {
        // This must run first: it empties the object list that RunFrame walks, so objects from an
        // earlier Host would otherwise keep getting Update and OnGUI.
        Headless.Reset();
        // Created before the plug-in; Report later reads UIRoot.instance.overlayCanvas.
        new GameObject("UI Root").AddComponent<UIRoot>();
        var panel = new GameObject("Blueprint Panel");
        Panel = panel.AddComponent<UIBlueprintInspector>();
        // With --no-panel the panel object is inactive, so RunFrame skips its behaviours until the
        // "panel" command activates it.
        panel.SetActive(openPanel);
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DSPBlueprintTools.dll"));
        // This takes the first type carrying [BepInPlugin]; if none does, First throws and the
        // host is not built.
        var type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        Plugin = (BaseUnityPlugin)new GameObject(type.GetCustomAttribute<BepInPlugin>().GUID).AddComponent(type);
    }

    /// <summary>
    /// The field is private, so it is read by reflection on every access.
    /// </summary>
    public BuildTool_BlueprintPaste PasteTool
        => (BuildTool_BlueprintPaste)typeof(UIBlueprintInspector).GetField("pasteBuildTool", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Panel);

    /// <summary>Turns a command into input for the next frame, runs that frame and tells what changed.</summary>
    public string Do(string command)
    {
        // This splits into the verb and the rest at the first space: "click 复制 2" gives ["click",
        // "复制 2"].
        var parts = command.Trim().Split(' ', 2);
        string rest = parts.Length > 1 ? parts[1].Trim() : "";
        string click = null;
        try
        {
            switch (parts[0])
            {
                // An empty line queues nothing, but a frame still runs below and the clock
                // advances.
                case "": break;
                case "key":
                    // Parsing ignores case. For "key A XX", A is queued before XX throws, and A
                    // then stays in Headless.Keys for the next frame that runs.
                    foreach (var k in rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)) Headless.Keys.Add(Enum.Parse<KeyCode>(k, true));
                    break;
                case "mouse":
                    // These are screen coordinates with the origin at bottom-left, and RunFrame
                    // flips y for Event. A single number makes xy[1] throw, which is caught below.
                    var xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    Input.mousePosition = new Vector3(xy[0], xy[1], 0);
                    break;
                case "clip": GUIUtility.systemCopyBuffer = rest; break;
                case "click":
                    int space = rest.LastIndexOf(' ');
                    int n = 1;
                    // A trailing integer picks which repeat of the caption: "click 读取 2" gives
                    // caption "读取", number 2. Without a space, TryParse is skipped and n stays 1.
                    bool numbered = space > 0 && int.TryParse(rest.Substring(space + 1), out n);
                    click = Headless.ClickCaption = numbered ? rest.Substring(0, space) : rest;
                    Headless.ClickNumber = numbered ? n : 1;
                    break;
                case "type":
                    var field = rest.Split(" = ", 2);
                    // Keyed by the label drawn before the field. Without " = " the field receives
                    // empty text.
                    Headless.Typing[field[0].Trim()] = field.Length > 1 ? field[1] : "";
                    break;
                case "read":
                    // The button is found through its label text, and its click is invoked right
                    // away, before this command's frame runs. When no such label exists, no frame
                    // runs.
                    var label = UnityEngine.Object.FindObjectsOfType<Text>().FirstOrDefault(t => t.text == "读取");
                    if (label == null) return "（蓝图面板上还没有读取按钮）\n";
                    label.transform.parent.GetComponent<Button>().onClick.Invoke();
                    break;
                case "set":
                    var setting = rest.Split(" = ", 2);
                    var name = setting[0].Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    // "set General Scale = 1.5" gives section "General", key "Scale", value "1.5".
                    // Without " = ", setting[1] throws, which is caught below.
                    Set(name[0], name[1], setting[1].Trim());
                    break;
                case "panel": Panel.gameObject.SetActive(true); break;
                default: return Help + "\n";
            }
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is InvalidCastException)
        { return "命令有误：" + e.Message + "\n" + Help + "\n"; }
        Headless.RunFrame();
        return Report(click);
    }

    /// <summary>Changes a setting at run time, as a settings window does, by the type its text reads as.</summary>
    private void Set(string section, string key, string value)
    {
        // Bool is tried before float, then string, so "2" binds a float. Bind returns an existing
        // entry, and if that entry has another type, the cast inside Bind throws
        // InvalidCastException, which Do catches.
        if (bool.TryParse(value, out bool b)) Plugin.Config.Bind(section, key, b, "").Value = b;
        else if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) Plugin.Config.Bind(section, key, f, "").Value = f;
        else Plugin.Config.Bind(section, key, value, "").Value = value;
    }

    private string Report(string click)
    {
        var sb = new StringBuilder();
        // ClickTaken is set during this frame's OnGUI when a button or toolbar matched both
        // caption and number.
        if (click != null && !Headless.ClickTaken) sb.AppendLine("（窗口里没有这个按钮：" + click + "）");
        if (Headless.InputWasReset) sb.AppendLine("（鼠标在窗口上：游戏输入已复位）");
        var overlay = UIRoot.instance.overlayCanvas.transform;
        // The blocker is the first Image parented directly to the overlay canvas; if there is
        // none, it is reported as hidden.
        var blocker = UnityEngine.Object.FindObjectsOfType<Image>().FirstOrDefault(i => i.transform.parent == overlay)?.rectTransform;
        string now = blocker == null ? "挡板：隐藏" : $"挡板：中心偏移 {blocker.anchoredPosition} 大小 {blocker.sizeDelta}";
        if (Changed(ref _blocker, now)) sb.AppendLine(now);
        if (Changed(ref _preview, PasteTool.uiText)) sb.AppendLine(_preview);
        // WindowTitle is null when the last OnGUI pass drew no GUILayout.Window.
        if (Headless.WindowTitle == null) sb.AppendLine("（窗口已关闭）");
        else
        {
            sb.AppendLine($"== {Headless.WindowTitle} == 缩放 {Headless.WindowScale:0.##} {Headless.WindowRect}");
            foreach (var line in Headless.WindowLines) sb.AppendLine("  " + line);
        }
        // This reports any clipboard change, whether it came from the clip command or from the
        // plug-in.
        if (Changed(ref _clipboard, GUIUtility.systemCopyBuffer)) sb.AppendLine("剪贴板：" + _clipboard);
        return sb.ToString();
    }

    private static bool Changed(ref string seen, string now)
    {
        // This stores the new value so the next report prints only later changes.
        if (seen == now) return false;
        seen = now;
        return true;
    }

    public static void Main(string[] args)
    {
        // UTF-8 without BOM, so the Chinese text reads and prints intact.
        Console.InputEncoding = Console.OutputEncoding = new UTF8Encoding(false);
        var host = new Host(openPanel: !args.Contains("--no-panel"));
        Console.WriteLine(Help);
        // The first frame runs with no input and prints the starting state.
        Console.Write(host.Do(""));
        // The loop ends at end of input or on a line reading quit.
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit") Console.Write(host.Do(line));
    }
}
