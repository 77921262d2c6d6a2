// The start: plays BepInEx and Valheim (on the stand-ins in stubs/) for ConsoleFix. It makes the game's
// windows, loads the plug-in as BepInEx's chain loader does, then types each line of standard input into
// the console ("chat: " types it into the chat, "paste: " pastes it), runs one frame and prints what the
// console and the chat show.
using System.Collections.Generic;
using ConsoleFix;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// How many lines of each terminal have already been printed, so each print shows only the
    /// lines added since the last one.
    /// </summary>
    private static readonly Dictionary<Terminal, int> shownLines = new Dictionary<Terminal, int>();

    public static void Main()
    {
        Start();
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            if (line.StartsWith("chat: "))
            {
                // The console's window is hidden while a chat line is typed, so the chat is the
                // window in use, and shown again so the next plain line still goes to an open
                // console.
                Console.instance.m_chatWindow.gameObject.SetActive(false);
                Type(Chat.instance, line.Substring("chat: ".Length));
                Console.instance.m_chatWindow.gameObject.SetActive(true);
            }
            else if (line.StartsWith("paste: "))
            {
                // A paste reaches the field in one piece through Append(string), as Ctrl+V does,
                // and sets no typed key for the frame.
                Console.instance.m_input.Append(line.Substring("paste: ".Length));
                Console.instance.InputText();
            }
            else
            {
                Type(Console.instance, line);
            }
            Frame();
            Print(Console.instance, "console");
            Print(Chat.instance, "chat");
        }
    }

    /// <summary>Makes the game's windows, opens the console as F5 does, and loads the plug-in.</summary>
    public static void Start()
    {
        new GameObject("Console").AddComponent<Console>();
        new GameObject("Chat").AddComponent<Chat>();
        new GameObject("TextInput").AddComponent<TextInput>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        Console.instance.m_chatWindow.gameObject.SetActive(true);
        Console.instance.m_input.ActivateInputField();
        Time.unscaledTime = 60f; // the player is in the world a minute after the game started
        // Added last: AddComponent runs the plug-in's Awake at once, so the windows it looks up
        // already exist by then.
        new GameObject("BepInEx_Manager").AddComponent<ConsoleFixPlugin>();
    }

    /// <summary>Types the line key by key into the terminal's input, then presses Enter.</summary>
    public static void Type(Terminal terminal, string line)
    {
        foreach (char key in line)
        {
            // Each key is also this frame's typed text, as the engine would report it, before it
            // reaches the field.
            Input.inputString = key.ToString();
            terminal.m_input.Append(key);
        }
        Input.inputString = "\n";
        terminal.InputText();
    }

    /// <summary>One frame: time moves on and the game's windows update.</summary>
    public static void Frame()
    {
        Time.unscaledTime += 1f;
        Console.instance.Update();
        Chat.instance.Update();
        TextInput.instance.Update();
        InventoryGui.instance.Update();
    }

    private static void Print(Terminal terminal, string name)
    {
        // A terminal not yet printed gives 0, so its first print shows every line.
        shownLines.TryGetValue(terminal, out int shown);
        for (int i = shown; i < terminal.m_output.Count; i++)
        {
            System.Console.WriteLine($"{name}: {terminal.m_output[i]}");
        }
        shownLines[terminal] = terminal.m_output.Count;
    }
}
