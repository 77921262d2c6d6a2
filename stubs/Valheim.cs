// Stand-in for Valheim's own classes (assembly_valheim): the console, the chat, the sign/portal rename
// panel, the inventory with its craft search, and the windows the plug-in asks about. Members are public
// where the game keeps them private, as in a publicized game assembly. The host opens and closes windows.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GUIFramework;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    private static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public GuiInputField m_input;
    public RectTransform m_chatWindow;

    /// <summary>The lines this terminal has shown, oldest first; the host prints them.</summary>
    public readonly List<string> m_output = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        internal readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    /// <summary>The game's chat commands, registered once.</summary>
    static Terminal()
    {
        new ConsoleCommand("s", "shout", args => Chat.instance.AddString("[shout] " + Message(args)));
        new ConsoleCommand("w", "whisper", args => Chat.instance.AddString("[whisper] " + Message(args)));
    }

    private static string Message(ConsoleEventArgs args) => string.Join(" ", args.Args, 1, args.Args.Length - 1);

    protected virtual void Awake()
    {
        m_chatWindow = new GameObject("ChatWindow", gameObject).AddComponent<RectTransform>();
        m_input = new GameObject("Input", m_chatWindow.gameObject).AddComponent<GuiInputField>();
    }

    public void AddString(string text) => m_output.Add(text);

    // The methods Harmony patches are kept out of line so that every call reaches the patched code.
    /// <summary>The Enter key: shows the line and runs the command that its first word names.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void InputText()
    {
        string text = m_input.text;
        if (text.Length == 0)
        {
            m_input.DeactivateInputField();
            return;
        }
        AddString(text);
        TryRunCommand(text);
        m_input.text = "";
    }

    protected void TryRunCommand(string line)
    {
        var args = new ConsoleEventArgs(line, this);
        if (commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            command.action(args);
        }
    }
}

public class ConsoleEventArgs
{
    public ConsoleEventArgs(string line, Terminal context)
    {
        Args = line.Split(' ');
        Context = context;
    }

    public string[] Args { get; }

    public Terminal Context { get; }
}

/// <summary>The F5 console; hidden until the host shows its window.</summary>
public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
        m_chatWindow.gameObject.SetActive(false);
    }

    public static bool IsVisible() => instance != null && instance.m_chatWindow.gameObject.activeInHierarchy;

    /// <summary>
    /// This stub's Update is empty; the game's Console.Update does the console's own per-frame
    /// work.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

public class Chat : Terminal
{
    public static Chat instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    /// <summary>A line that starts with '/' runs that command; other text is said in the chat.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void InputText()
    {
        string text = m_input.text;
        if (text.StartsWith("/"))
        {
            TryRunCommand(text.Substring(1));
        }
        else if (text.Length > 0)
        {
            AddString("[say] " + text);
        }
        m_input.text = "";
    }
}

/// <summary>The sign and portal rename panel.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public GuiInputField m_inputField;

    private void Awake()
    {
        instance = this;
        m_panel = new GameObject("Panel", gameObject);
        m_panel.SetActive(false);
        m_inputField = new GameObject("Input", m_panel).AddComponent<GuiInputField>();
    }

    public static bool IsVisible() => instance != null && instance.m_panel.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

/// <summary>The inventory, with the craft menu's search field.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_inventoryRoot;

    private void Awake()
    {
        instance = this;
        m_inventoryRoot = new GameObject("Inventory", gameObject);
        m_inventoryRoot.SetActive(false);
        new GameObject("CraftSearch", m_inventoryRoot).AddComponent<GuiInputField>();
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

public class Minimap : MonoBehaviour
{
    public static bool inTextInput;

    public static bool InTextInput() => inTextInput;
}

public class Menu : MonoBehaviour
{
    public static bool visible;

    public static bool IsVisible() => visible;
}

public class ReportUser : MonoBehaviour
{
    public static ReportUser instance;
    public bool windowActive;

    public bool IsReportUserWindowActive() => windowActive;
}
