using System;
using System.Collections;
using System.Linq;
using GUIFramework;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ConsoleFix.Tests
{
    /// <summary>Loads the game and the plug-in once for the run, as the start does: Harmony's patches are process-wide.</summary>
    public class GameFixture
    {
        /// <summary>
        /// xUnit builds this once for the "Game" collection, so every test sees the same Console,
        /// Chat and other instances that Program.Start made.
        /// </summary>
        public GameFixture() => Program.Start();
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    /// <summary>
    /// Tests in one collection do not run in parallel, which the shared static game state needs.
    /// </summary>
    [Collection("Game")]
    public class PluginTests
    {
        private static GuiInputField ConsoleInput => Console.instance.m_input;
        private static GuiInputField ChatInput => Chat.instance.m_input;

        /// <summary>
        /// xUnit runs this before each test and clears both inputs so text left by an earlier test
        /// does not leak in. m_output is never cleared, so tests read only its newest lines.
        /// </summary>
        public PluginTests()
        {
            ConsoleInput.text = ChatInput.text = "";
        }

        /// <summary>
        /// Reads the newest output line; the index throws if the terminal has shown nothing yet.
        /// </summary>
        private static string LastLine(Terminal terminal) => terminal.m_output[^1];

        /// <summary>
        /// Program.Start leaves the console shown, so a test that hides it shows it again before it
        /// ends.
        /// </summary>
        private static void ShowConsole(bool shown) => Console.instance.m_chatWindow.gameObject.SetActive(shown);

        [Fact]
        public void AwakePatchesTheGameAndRegistersConsolefix()
        {
            // Keeps only methods whose patches are owned by the plug-in's GUID and formats each as
            // Type.Method(ParameterTypes), for example Append(char) becomes
            // "TMP_InputField.Append(Char)". The ordinal sort makes the comparison independent of
            // Harmony's enumeration order.
            var patched = Harmony.GetAllPatchedMethods()
                .Where(method => Harmony.GetPatchInfo(method).Owners.Contains(ConsoleFixPlugin.PluginGuid))
                .Select(method => $"{method.DeclaringType.Name}.{method.Name}({string.Join(",", method.GetParameters().Select(p => p.ParameterType.Name))})")
                .OrderBy(name => name, StringComparer.Ordinal);
            Assert.Equal(new[]
            {
                "Chat.InputText()", "Chat.Update()", "Console.Update()", "InventoryGui.Update()",
                "TMP_InputField.Append(Char)", "TMP_InputField.Append(String)", "Terminal.InputText()", "TextInput.Update()",
            }, patched);
            // The dictionary is private and static, so it is read by reflection. ConsoleCommand
            // lowercases its keys, so the lowercase name is the one to look up.
            var commands = (IDictionary)AccessTools.Field(typeof(Terminal), "commands").GetValue(null);
            Assert.True(commands.Contains("consolefix"));
        }

        [Fact]
        public void CyrillicKeysTypeLatinInTheConsoleOnly()
        {
            // Append(char) is the patched single-key path. The console input expects Latin output,
            // while the chat input keeps the Cyrillic key.
            ConsoleInput.Append('ф');
            ConsoleInput.Append('Ф');
            ChatInput.Append('ф');
            Assert.Equal("aA", ConsoleInput.text);
            Assert.Equal("ф", ChatInput.text);

            ConsoleInput.text = "";
            // Program.Type sends the command key by key and then presses Enter. The finally block
            // turns translit back on for later tests.
            Program.Type(Console.instance, "consolefix translit off");
            try
            {
                ConsoleInput.Append('ф');
                Assert.Equal("ф", ConsoleInput.text);
            }
            finally
            {
                ConsoleInput.text = "";
                Program.Type(Console.instance, "consolefix translit on");
            }
        }

        [Fact]
        public void PastedCyrillicIsTransliteratedInTheConsole()
        {
            // The string overload is the paste path, and it is checked separately from single
            // keys.
            ConsoleInput.Append("сщтыщдуашч");
            Assert.Equal("consolefix", ConsoleInput.text);
        }

        [Fact]
        public void EnterTransliteratesTheLineBeforeItsCommandRuns()
        {
            // Setting text directly skips both Append patches, so only the InputText patch can
            // transliterate the line. Terminal.InputText shows the line before running its
            // command, so [^2] is the echoed line and [^1] is the command's status line.
            ConsoleInput.text = "сщтыщдуашч";
            Console.instance.InputText();
            Assert.Equal("consolefix", Console.instance.m_output[^2]);
            Assert.StartsWith("ConsoleFix 1.3.1: консоль translit=True", LastLine(Console.instance));
        }

        [Fact]
        public void ConsoleGetsItsFocusBackAndKeepsImeOff()
        {
            // Each Frame adds one second and calls every window's Update. After one frame the
            // console must be refocused with the caret at the end of "abc".
            ConsoleInput.text = "abc";
            ConsoleInput.DeactivateInputField();
            Program.Frame();
            Assert.True(ConsoleInput.isFocused);
            Assert.Equal(3, ConsoleInput.caretPosition);
            Program.Frame();
            Assert.Equal(IMECompositionMode.Off, Input.imeCompositionMode);

            // With the console hidden, the next frame must put the IME mode back to Auto.
            ShowConsole(false);
            try
            {
                Program.Frame();
                Assert.Equal(IMECompositionMode.Auto, Input.imeCompositionMode);
            }
            finally
            {
                ShowConsole(true);
            }
        }

        [Fact]
        public void ChatSendsARussianLayoutCommandAsASlashCommand()
        {
            // The test expects this line to run the "s" command as "/s привет" would. A first word
            // that is not a command, or a Latin ".s", stays plain chat text.
            Program.Type(Chat.instance, ".ы привет");
            Assert.Equal("[shout] привет", LastLine(Chat.instance));
            Program.Type(Chat.instance, ".привет мир");
            Assert.Equal("[say] .привет мир", LastLine(Chat.instance));
            Program.Type(Chat.instance, ".s hi");
            Assert.Equal("[say] .s hi", LastLine(Chat.instance));

            Program.Type(Console.instance, "consolefix chatslash off");
            try
            {
                Program.Type(Chat.instance, ".ы привет");
                Assert.Equal("[say] .ы привет", LastLine(Chat.instance));
            }
            finally
            {
                Program.Type(Console.instance, "consolefix chatslash on");
            }
        }

        [Fact]
        public void ChatGetsItsFocusBackUnlessAnotherWindowIsOpen()
        {
            // While the console is shown, the chat is not refocused.
            ChatInput.DeactivateInputField();
            Program.Frame();
            Assert.False(ChatInput.isFocused);

            ShowConsole(false);
            try
            {
                Program.Frame();
                Assert.True(ChatInput.isFocused);

                // An open menu must stop the chat from being refocused even though the console is
                // hidden.
                Menu.visible = true;
                ChatInput.DeactivateInputField();
                Program.Frame();
                Assert.False(ChatInput.isFocused);
            }
            finally
            {
                Menu.visible = false;
                ShowConsole(true);
            }
        }

        [Fact]
        public void SignAndPortalFieldKeepsImeOffAndItsFocus()
        {
            var panel = TextInput.instance.m_panel;
            var field = TextInput.instance.m_inputField;
            ShowConsole(false);
            panel.SetActive(true);
            try
            {
                Program.Frame();
                Assert.Equal(IMECompositionMode.Off, Input.imeCompositionMode);
                Assert.True(field.isFocused);
                field.DeactivateInputField();
                Program.Frame();
                Assert.True(field.isFocused);
            }
            finally
            {
                panel.SetActive(false);
            }
            Program.Frame();
            Assert.Equal(IMECompositionMode.Auto, Input.imeCompositionMode);
            // This runs outside the finally block, so a failed assertion above leaves the console
            // hidden.
            ShowConsole(true);
        }

        [Fact]
        public void CraftSearchFocusComesBackOnAPrintableKeyWithinOneAndAHalfSeconds()
        {
            var inventory = InventoryGui.instance.m_inventoryRoot;
            // includeInactive is true because the inventory root starts inactive; Single throws
            // unless exactly one search field exists.
            var search = InventoryGui.instance.GetComponentsInChildren<GuiInputField>(true).Single();
            ShowConsole(false);
            inventory.SetActive(true);
            try
            {
                // Frames here fall at one-second steps. Going by the inline comments, the frame
                // after the refocus below counts as one second after focus and the last frame as
                // two seconds after, which is past the 1.5-second window. A backspace, "\b", is
                // not a printable key and must not refocus.
                Program.Frame(); // the plug-in finds the search field
                search.ActivateInputField();
                Program.Frame();

                search.DeactivateInputField();
                Input.inputString = "ф";
                Program.Frame(); // a second after it was focused
                Assert.True(search.isFocused);

                search.DeactivateInputField();
                Input.inputString = "\b";
                Program.Frame();
                Assert.False(search.isFocused);

                Input.inputString = "ф";
                Program.Frame(); // two seconds after
                Assert.False(search.isFocused);
            }
            finally
            {
                inventory.SetActive(false);
                // Clears the typed key so later frames in other tests see no input.
                Input.inputString = "";
                ShowConsole(true);
            }
        }

        [Fact]
        public void ConsolefixShowsAndSwitchesTheSettings()
        {
            // With no arguments the command prints every setting. An unknown value prints the
            // usage line and an unknown feature name prints an error, and neither changes a
            // setting.
            Program.Type(Console.instance, "consolefix");
            Assert.Equal("ConsoleFix 1.3.1: консоль translit=True, refocus=True, ime=True | чат refocus=True, slash=True | " +
                "таблички/порталы refocus=True, ime=True | крафт refocus=True, ime=True", LastLine(Console.instance));

            Program.Type(Console.instance, "consolefix craftime off");
            Assert.EndsWith("крафт refocus=True, ime=False", LastLine(Console.instance));
            Program.Type(Console.instance, "consolefix craftime on");
            Assert.EndsWith("крафт refocus=True, ime=True", LastLine(Console.instance));

            Program.Type(Console.instance, "consolefix craftime maybe");
            Assert.StartsWith("Использование: consolefix <translit|", LastLine(Console.instance));
            Program.Type(Console.instance, "consolefix nothing on");
            Assert.Equal("Неизвестная функция: nothing", LastLine(Console.instance));
        }
    }
}
