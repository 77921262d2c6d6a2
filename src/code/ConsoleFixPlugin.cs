/*
 * Adjusts text input for a Russian keyboard layout by patching game and TextMeshPro methods with
 * Harmony from Awake. Prefixes on TMP_InputField.Append and on the console and chat send methods
 * turn Cyrillic characters into the Latin keys at the same QWERTY positions, using one lookup
 * table built at startup. Postfixes on the Update methods of the console, chat, sign/portal text
 * input and inventory GUI act as per-frame watchdogs. They re-activate an input field that lost
 * focus and switch IME composition off while typing. The watchdogs share the caret countdown
 * table, per-feature IME flags and one error-log flag, and every handler reads its config entry on
 * each call, so changes made with the consolefix command apply at once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GUIFramework;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace ConsoleFix
{
    /// <summary>
    /// ConsoleFix — правки F5-консоли, чата, меню табличек/порталов и поиска меню крафта
    /// для русской раскладки.
    ///
    /// Консоль: транслитерация кириллицы в латиницу по позициям клавиш + возврат фокуса + IME off.
    /// Чат: транслитерация кириллической команды ".команда" в "/команда" перед отправкой.
    /// Меню табличек/порталов: возврат фокуса в поле ввода, если переключение раскладки
    /// выбило его оттуда. Решение — watchdog (Postfix на TextInput.Update).
    /// Меню крафта: возврат фокуса поля поиска, если фокус потерян,
    /// пока пользователь в нём печатает; по умолчанию IME на нём выключается. Свои
    /// символы пользователь по-прежнему получает (его собственные нажатия клавиш),
    /// восстанавливается только сам фокус.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class ConsoleFixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also serves as the Harmony instance id created in Awake.
        /// </summary>
        public const string PluginGuid = "SYVALIX.ConsoleFix";
        public const string PluginName = "ConsoleFix";
        public const string PluginVersion = "1.3.1";

        /// <summary>
        /// Set in Awake before any patch is installed; all static handlers log through it.
        /// </summary>
        private static ManualLogSource Log;

        // ---------- конфиг ----------
        private static ConfigEntry<bool> CfgTranslit;        // консоль: транслит кириллицы
        private static ConfigEntry<bool> CfgAutoRefocus;     // консоль: вернуть фокус
        private static ConfigEntry<bool> CfgDisableIme;      // консоль: выключить IME
        private static ConfigEntry<bool> CfgChatRefocus;     // чат: вернуть фокус
        private static ConfigEntry<bool> CfgChatSlash;       // чат: транслит ".команда" -> "/команда"
        private static ConfigEntry<bool> CfgTextRefocus;     // таблички/порталы: вернуть фокус
        private static ConfigEntry<bool> CfgTextImeOff;      // таблички/порталы: выключить IME
        private static ConfigEntry<bool> CfgCraftRefocus;    // меню крафта: вернуть фокус поиска
        private static ConfigEntry<bool> CfgCraftImeOff;     // меню крафта: выключить IME
        /// <summary>
        /// Gates only per-keystroke and per-frame messages; refocus and transliteration notices are
        /// logged whatever its value.
        /// </summary>
        private static ConfigEntry<bool> CfgDebug;           // лишние логи

        // ---------- соответствие раскладок ----------
        private const string RuChars = "ёйцукенгшщзхъфывапролджэячсмитьбю.";
        /// <summary>
        /// Must stay the same length as RuChars and aligned index by index, because position i in
        /// both strings is the same physical key: index 1 pairs 'й' with 'q' and index 26 pairs 'с'
        /// with 'c'. The final '.' maps to '/', which shares that key on QWERTY.
        /// </summary>
        private const string EnChars = "`qwertyuiop[]asdfghjkl;'zxcvbnm,./";
        /// <summary>
        /// Filled once in Awake with both lowercase and uppercase Cyrillic keys, so lookups need no
        /// case folding.
        /// </summary>
        private static Dictionary<char, char> RuToEn;

        // ---------- отражение ----------
        private static FieldInfo CommandsField; // Terminal.commands (приватное статическое)

        // ---------- состояние ----------
        private static bool imeForcedOff;
        /// <summary>
        /// Time of the last console refocus log line; notices are throttled to one per 5 seconds of
        /// unscaled time, while the counters still count every refocus.
        /// </summary>
        private static float lastRefocusLog;
        private static float lastChatRefocusLog;
        private static int refocusCount;
        private static int chatRefocusCount;
        private static int textRefocusCount;
        private static float lastTextRefocusLog;
        private static bool textImeForcedOff;
        /// <summary>
        /// Cached GuiInputField children of the inventory GUI, rebuilt only when craftFieldsDirty
        /// is set or the list is empty, so the hierarchy is not searched every frame.
        /// </summary>
        private static readonly List<GuiInputField> craftFields = new List<GuiInputField>();
        /// <summary>
        /// Last unscaled time each craft field was seen focused, keyed by instance id; cleared
        /// whenever the menu closes, so a time from an earlier opening cannot trigger refocus.
        /// </summary>
        private static readonly Dictionary<int, float> craftFieldLastFocused = new Dictionary<int, float>();
        /// <summary>
        /// Starts true so the first visible frame of the inventory GUI triggers a scan.
        /// </summary>
        private static bool craftFieldsDirty = true;
        /// <summary>
        /// Earliest unscaled time the next field scan may run; keeps scans at least 2 seconds
        /// apart.
        /// </summary>
        private static float craftNextScan;
        /// <summary>
        /// Each IME flag records that its own watchdog switched IME off, so only that watchdog
        /// switches it back to Auto, and IME left off by something else stays off.
        /// </summary>
        private static bool craftImeForcedOff;
        /// <summary>
        /// Frames left during which a just-activated field keeps its caret pinned to the end; set
        /// to 12 by ActivateAndParkCaretAtEnd and counted down by TickCaretEnd.
        /// </summary>
        private static readonly Dictionary<GuiInputField, int> pendingCaretEnd =
            new Dictionary<GuiInputField, int>();
        /// <summary>
        /// Shared by all four watchdogs: after the first exception from any of them, later
        /// exceptions from every watchdog are swallowed without a log line.
        /// </summary>
        private static bool loggedWatchdogError;

        void Awake()
        {
            Log = Logger;

            CfgTranslit = Config.Bind("General", "Translit", true,
                "Transliterate Cyrillic to Latin (QWERTY key positions) while typing in the F5 console. Chat is not affected.");
            CfgAutoRefocus = Config.Bind("General", "AutoRefocus", true,
                "Re-activate the console input field if it loses keyboard focus (e.g. after Enter on an empty line).");
            CfgDisableIme = Config.Bind("General", "DisableIme", true,
                "Disable IME composition while the console input is focused (prevents IME from swallowing keystrokes after erasing text).");
            CfgChatRefocus = Config.Bind("Chat", "AutoRefocus", true,
                "Re-activate the chat input field if it loses focus (e.g. after switching keyboard layout while typing).");
            CfgChatSlash = Config.Bind("Chat", "CommandTranslit", true,
                "Transliterate a slash-command typed in Russian layout when sending a chat message ('.s text' -> '/s text'). Only the command word is translated; the message text is left untouched.");
            CfgTextRefocus = Config.Bind("SignsAndPortals", "AutoRefocus", true,
                "Re-activate the sign/portal text field if it loses focus (e.g. after switching keyboard layout while renaming).");
            CfgTextImeOff = Config.Bind("SignsAndPortals", "DisableIme", true,
                "Disable IME composition while renaming a sign/portal (prevents input death after switching layout).");
            CfgCraftRefocus = Config.Bind("CraftMenu", "SearchAutoRefocus", true,
                "If the craft menu search field loses focus right after you were typing in it (layout switch), wake it up on the next keystroke.");
            CfgCraftImeOff = Config.Bind("CraftMenu", "DisableIme", true,
                "Disable IME composition while the craft menu search field is focused.");
            CfgDebug = Config.Bind("General", "Debug", false,
                "Verbose logging.");

            // Built before patching, so the Append prefixes never see a null table.
            RuToEn = BuildRuToEnMap();

            // Terminal.commands — приватное статическое поле.
            CommandsField = AccessTools.Field(typeof(Terminal), "commands");

            // The prefixes below return void, so the original methods always run after them; they
            // only change the ref arguments or the field text.
            var harmony = new Harmony(PluginGuid);

            // TMP_InputField.Append(char) — точка ввода каждого символа в поле консоли.
            harmony.Patch(
                original: AccessTools.Method(typeof(TMP_InputField), nameof(TMP_InputField.Append), new[] { typeof(char) }),
                prefix: new HarmonyMethod(typeof(ConsoleFixPlugin), nameof(AppendCharPrefix)));

            // TMP_InputField.Append(string) — вставка через Ctrl+V.
            harmony.Patch(
                original: AccessTools.Method(typeof(TMP_InputField), nameof(TMP_InputField.Append), new[] { typeof(string) }),
                prefix: new HarmonyMethod(typeof(ConsoleFixPlugin), nameof(AppendStringPrefix)));

            // Отправка строки консоли.
            harmony.Patch(
                original: AccessTools.Method(typeof(Terminal), nameof(Terminal.InputText)),
                prefix: new HarmonyMethod(typeof(ConsoleFixPlugin), nameof(ConsoleInputTextPrefix)));

            // Watchdog фокуса консоли.
            harmony.Patch(
                original: AccessTools.Method(typeof(Console), nameof(Console.Update)),
                postfix: new HarmonyMethod(typeof(ConsoleFixPlugin), nameof(ConsoleUpdatePostfix)));

            // Чат: слэш-команды на русской раскладке (".s текст" -> "/s текст") перед отправкой.
            harmony.Patch(
                original: AccessTools.Method(typeof(Chat), nameof(Chat.InputText)),
                prefix: new HarmonyMethod(typeof(ConsoleFixPlugin), nameof(ChatInputTextPrefix)));

            // Watchdog фокуса чата.
            harmony.Patch(
                original: AccessTools.Method(typeof(Chat), nameof(Chat.Update)),
                postfix: new HarmonyMethod(typeof(ConsoleFixPlugin), nameof(ChatUpdatePostfix)));

            // Таблички и порталы: возврат фокуса в поле ввода.
            harmony.Patch(
                original: AccessTools.Method(typeof(TextInput), nameof(TextInput.Update)),
                postfix: new HarmonyMethod(typeof(ConsoleFixPlugin), nameof(TextInputUpdatePostfix)));

            // Меню крафта: возврат фокуса поиска + IME off на нём.
            harmony.Patch(
                original: AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Update)),
                postfix: new HarmonyMethod(typeof(ConsoleFixPlugin), nameof(InventoryGuiUpdatePostfix)));

            RegisterConsoleCommand();

            Log.LogInfo($"[ConsoleFix] {PluginVersion} загружен. Консоль: транслитерация, возврат фокуса, контроль IME. Чат: слэш-команды, возврат фокуса. Таблички/порталы: возврат фокуса, контроль IME. Настройка — конфиг и команда 'consolefix'.");
        }

        /// <summary>Таблица русская раскладка -> латиница по позициям клавиш QWERTY: ты пишешь на русской раскладке — получается латиница.</summary>
        private static Dictionary<char, char> BuildRuToEnMap()
        {
            // Capacity is twice the table length to hold both cases. Each index stores the
            // lowercase pair, then the uppercase pair unless uppercasing changes nothing: 'й' also
            // adds 'Й' -> 'Q', while '.' adds no second entry. Where the Latin side is
            // punctuation, such as 'х' -> '[', the uppercase Cyrillic maps to the same
            // punctuation.
            var map = new Dictionary<char, char>(RuChars.Length * 2);
            for (int i = 0; i < RuChars.Length; i++)
            {
                char ru = RuChars[i];
                char en = EnChars[i];
                map[ru] = en;
                char ruUp = char.ToUpperInvariant(ru);
                char enUp = char.ToUpperInvariant(en);
                if (ruUp != ru)
                {
                    map[ruUp] = enUp;
                }
            }
            return map;
        }

        /// <summary>
        /// Tests the whole Cyrillic block U+0400 to U+04FF, which is wider than the map keys, so a
        /// true result does not guarantee that Translit changes anything.
        /// </summary>
        private static bool HasCyrillic(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= '\u0400' && c <= '\u04FF') return true;
            }
            return false;
        }

        /// <summary>
        /// Copies lazily: no StringBuilder exists until the first mappable character, at which
        /// point the unchanged prefix is copied in, so a string with nothing to map comes back as
        /// the same instance. Unmapped characters pass through, e.g. "ыв 1" becomes "sd 1".
        /// </summary>
        private static string Translit(string s)
        {
            StringBuilder sb = null;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (RuToEn.TryGetValue(c, out char mapped))
                {
                    if (sb == null)
                    {
                        sb = new StringBuilder(s.Length);
                        sb.Append(s, 0, i);
                    }
                    sb.Append(mapped);
                }
                else if (sb != null)
                {
                    sb.Append(c);
                }
            }
            return sb == null ? s : sb.ToString();
        }

        private static bool IsConsoleInput(TMP_InputField field)
        {
            // Консоль и чат — разные Terminal, у каждого свой m_input.
            var console = Console.instance;
            // Compares by reference, so chat, sign and every other TMP field are left alone; with
            // no console instance nothing matches.
            return console != null && ReferenceEquals(field, console.m_input);
        }

        private static bool IsKnownCommand(string word)
        {
            // Reads the private static command table through reflection and lowercases the word
            // before lookup; returns false when the field was not found in Awake, the table is
            // null or the word is empty.
            if (string.IsNullOrEmpty(word) || CommandsField == null) return false;
            var commands = (Dictionary<string, Terminal.ConsoleCommand>)CommandsField.GetValue(null);
            return commands != null && commands.ContainsKey(word.ToLowerInvariant());
        }

        // ---------- Prefix-обработчики ввода ----------

        private static void AppendCharPrefix(TMP_InputField __instance, ref char input)
        {
            // The cheap range test runs first because this prefix fires for every character
            // appended to any TMP input field; only then is the field compared with the console
            // input. Since '.' lies outside the range, a dot typed in the console stays a dot.
            if (!CfgTranslit.Value || input < '\u0400' || input > '\u04FF') return;
            if (!IsConsoleInput(__instance) || !RuToEn.TryGetValue(input, out char mapped)) return;
            if (CfgDebug.Value)
            {
                Log.LogInfo($"[ConsoleFix] символ '{input}' -> '{mapped}'");
            }
            // Replacing the ref argument makes the original Append insert the Latin character
            // instead.
            input = mapped;
        }

        private static void AppendStringPrefix(TMP_InputField __instance, ref string input)
        {
            // Handles multi-character insertion such as clipboard paste, which does not pass
            // through Append(char).
            if (!CfgTranslit.Value || string.IsNullOrEmpty(input) || !HasCyrillic(input)) return;
            if (!IsConsoleInput(__instance)) return;
            input = Translit(input);
            Log.LogInfo("[ConsoleFix] вставленный в консоль текст транслитерирован");
        }

        private static void ConsoleInputTextPrefix(Terminal __instance)
        {
            // Terminal.InputText is patched on the base class, so this also runs for other
            // terminals such as chat; the type check limits it to the console. It converts
            // Cyrillic still in the line at send time, e.g. text typed while Translit was off.
            if (!CfgTranslit.Value || !(__instance is Console)) return;
            var field = __instance.m_input;
            if (field == null || string.IsNullOrEmpty(field.text) || !HasCyrillic(field.text)) return;
            field.text = Translit(field.text);
            Log.LogInfo("[ConsoleFix] команда консоли транслитерирована при отправке");
        }

        private static void ChatInputTextPrefix(Chat __instance)
        {
            if (!CfgChatSlash.Value) return;
            var field = __instance.m_input;
            if (field == null) return;
            string text = field.text;
            // Only lines starting with '.' are considered, since that key gives '/' on QWERTY.
            if (string.IsNullOrEmpty(text) || text[0] != '.') return;
            int space = text.IndexOf(' ');
            // The command word is everything between the leading dot and the first space: for ".ы
            // привет" space is 2 and the word is "ы"; with no space the rest of the line is taken.
            string word = space < 0 ? text.Substring(1) : text.Substring(1, space - 1);
            string command = Translit(word);
            // Leaves the line unchanged when transliteration changes nothing or the Latin word is
            // not a registered command, so ordinary messages starting with a dot keep their text.
            // Here "ы" becomes "s", and if "s" is known the line becomes "/s привет", the text
            // from the space on kept as typed.
            if (string.IsNullOrEmpty(command) || command == word || !IsKnownCommand(command)) return;
            field.text = "/" + command + (space < 0 ? "" : text.Substring(space));
            Log.LogInfo("[ConsoleFix] команда чата транслитерирована: " + field.text);
        }

        // ---------- фокус и каретка ----------

        private static void ActivateAndParkCaretAtEnd(GuiInputField field)
        {
            // TMP activation can select the existing text and takes effect on a later frame, so a
            // keystroke could replace the whole line; moving to the end and queuing 12 frames of
            // TickCaretEnd keeps what was typed.
            field.ActivateInputField();
            field.MoveTextEnd(false);
            // Assigning rather than adding restarts the countdown if the field is re-activated
            // while one is running.
            pendingCaretEnd[field] = 12;
        }

        /// <summary>Несколько кадров после активации держит каретку и выделение в конце текста.</summary>
        private static void TickCaretEnd(GuiInputField field)
        {
            // Does nothing for a field with no pending countdown, so every watchdog can call it
            // each frame. Anchor, focus and caret all get the text length, which collapses any
            // selection; null text counts as empty.
            if (field == null || !pendingCaretEnd.TryGetValue(field, out int framesLeft)) return;
            string text = field.text ?? "";
            field.selectionAnchorPosition = text.Length;
            field.selectionFocusPosition = text.Length;
            field.caretPosition = text.Length;
            // The last tick still pins the caret before removing the entry, so a count of 12 pins
            // it on 12 consecutive watchdog calls.
            if (framesLeft <= 1)
            {
                pendingCaretEnd.Remove(field);
                return;
            }
            pendingCaretEnd[field] = framesLeft - 1;
        }

        private static void RestoreIme()
        {
            if (imeForcedOff)
            {
                imeForcedOff = false;
                Input.imeCompositionMode = IMECompositionMode.Auto;
            }
        }

        // ---------- Postfix-обработчики (watchdog-ы) ----------

        private static void ConsoleUpdatePostfix(Console __instance)
        {
            // Exceptions are caught so a failure does not escape from the console's Update on
            // every frame.
            try
            {
                // A hidden console gets its IME back and no refocus, so closing the console ends
                // this watchdog's effect.
                if (!Console.IsVisible())
                {
                    RestoreIme();
                    return;
                }

                var field = __instance.m_input;
                if (field == null) return;
                // Ticked before the focus test so the countdown advances whether or not the field
                // is focused this frame.
                TickCaretEnd(field);

                if (!field.isFocused)
                {
                    // IME is handed back while the field is unfocused; the next focused frame
                    // switches it off again.
                    RestoreIme();
                    if (CfgAutoRefocus.Value && !GuiInputField.VirtualKeyboardOpen)
                    {
                        ActivateAndParkCaretAtEnd(field);
                        refocusCount++;
                        // With refocus possibly happening every frame, the counter still records
                        // each one but at most one log line is written per 5 seconds.
                        if (Time.unscaledTime - lastRefocusLog > 5f)
                        {
                            lastRefocusLog = Time.unscaledTime;
                            Log.LogInfo($"[ConsoleFix] фокус поля консоли потерян — восстановлен (всего: {refocusCount})");
                        }
                    }
                    return;
                }

                // Checked on every focused frame, so IME switched back on elsewhere is turned off
                // again a frame later.
                if (CfgDisableIme.Value && Input.imeCompositionMode != IMECompositionMode.Off)
                {
                    Input.imeCompositionMode = IMECompositionMode.Off;
                    imeForcedOff = true;
                    if (CfgDebug.Value)
                    {
                        Log.LogInfo("[ConsoleFix] IME выключен для поля консоли");
                    }
                }
            }
            catch (Exception e)
            {
                if (!loggedWatchdogError)
                {
                    loggedWatchdogError = true;
                    Log.LogWarning($"[ConsoleFix] ошибка watchdog (дальше не повторяется): {e}");
                }
            }
        }

        private static void ChatUpdatePostfix(Chat __instance)
        {
            try
            {
                var field = __instance.m_input;
                if (field == null) return;
                TickCaretEnd(field);

                // Refocus is attempted only when the input object is active but unfocused and its
                // chat window is shown in the hierarchy.
                if (!field.gameObject.activeSelf || field.isFocused) return;
                if (__instance.m_chatWindow == null || !__instance.m_chatWindow.gameObject.activeInHierarchy) return;

                // Фокус занят другим окном — не отбираем его.
                if (Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput() || Menu.IsVisible()
                    || InventoryGui.IsVisible()
                    || (ReportUser.instance != null && ReportUser.instance.IsReportUserWindowActive()))
                    return;

                // Unlike the console watchdog, chat never touches IME; it only restores focus, and
                // only when none of the windows above holds the keyboard.
                if (!CfgChatRefocus.Value || GuiInputField.VirtualKeyboardOpen) return;
                ActivateAndParkCaretAtEnd(field);

                // Counted and throttled to one log line per 5 seconds, as for the console.
                chatRefocusCount++;
                if (Time.unscaledTime - lastChatRefocusLog > 5f)
                {
                    lastChatRefocusLog = Time.unscaledTime;
                    Log.LogInfo($"[ConsoleFix] фокус поля чата потерян — восстановлен (всего: {chatRefocusCount})");
                }
            }
            catch (Exception e)
            {
                if (!loggedWatchdogError)
                {
                    loggedWatchdogError = true;
                    Log.LogWarning($"[ConsoleFix] ошибка watchdog чата (дальше не повторяется): {e}");
                }
            }
        }

        private static void TextInputUpdatePostfix(TextInput __instance)
        {
            try
            {
                var field = __instance.m_inputField;
                if (field == null) return;
                TickCaretEnd(field);

                // Closing the sign/portal dialog restores IME only if this watchdog turned it off.
                if (!TextInput.IsVisible())
                {
                    if (textImeForcedOff)
                    {
                        textImeForcedOff = false;
                        Input.imeCompositionMode = IMECompositionMode.Auto;
                    }
                    return;
                }

                // IME stays forced off as long as the dialog is visible, focused or not, unlike
                // the console, which hands it back while unfocused.
                if (CfgTextImeOff.Value && Input.imeCompositionMode != IMECompositionMode.Off)
                {
                    Input.imeCompositionMode = IMECompositionMode.Off;
                    textImeForcedOff = true;
                }

                if (field.isFocused)
                {
                    return;
                }

                // Фокус потерян — возвращаем его.
                if (!CfgTextRefocus.Value || GuiInputField.VirtualKeyboardOpen)
                {
                    return;
                }
                // Runs on each frame the field is unfocused while the dialog is open; parking the
                // caret at the end keeps the name typed so far.
                ActivateAndParkCaretAtEnd(field);

                textRefocusCount++;
                if (Time.unscaledTime - lastTextRefocusLog > 5f)
                {
                    lastTextRefocusLog = Time.unscaledTime;
                    Log.LogInfo($"[ConsoleFix] фокус поля таблички/портала потерян — восстановлен (всего: {textRefocusCount})");
                }
            }
            catch (Exception e)
            {
                if (!loggedWatchdogError)
                {
                    loggedWatchdogError = true;
                    Log.LogWarning($"[ConsoleFix] ошибка watchdog текстового поля (дальше не повторяется): {e}");
                }
            }
        }

        /// <summary>
        /// Меню крафта: поле поиска. Фокус НЕ выставляется на каждый кадр: только
        /// после реально потерянного фокуса, если поле было в фокусе меньше 1,5 с назад
        /// и пользователь набрал печатный символ.
        /// </summary>
        private static void InventoryGuiUpdatePostfix(InventoryGui __instance)
        {
            try
            {
                // Closing the menu resets state: IME returns to Auto if this watchdog switched it
                // off, the field list is marked for rescan and all focus times are dropped.
                if (!InventoryGui.IsVisible())
                {
                    if (craftImeForcedOff)
                    {
                        craftImeForcedOff = false;
                        Input.imeCompositionMode = IMECompositionMode.Auto;
                    }
                    craftFieldsDirty = true;
                    craftFieldLastFocused.Clear();
                    return;
                }

                // Поиск полей ввода меню: все GuiInputField-потомки InventoryGui,
                // не чаще раза в 2 секунды.
                if (craftFieldsDirty || craftFields.Count == 0)
                {
                    // No focus work happens on a scan frame or while a scan is pending. Example:
                    // scan at 10.0 sets the next to 12.0; closing and reopening at 11.0 returns
                    // early each frame until 12.0, then scans and returns once more.
                    if (Time.unscaledTime < craftNextScan) return;
                    craftNextScan = Time.unscaledTime + 2f;
                    craftFields.Clear();
                    // Inactive children are included, so fields hidden at scan time are cached
                    // too; the activeInHierarchy test in the loop skips them until they are shown.
                    craftFields.AddRange(__instance.GetComponentsInChildren<GuiInputField>(true));
                    craftFieldsDirty = false;
                    return;
                }

                // Input.inputString holds the characters typed this frame; control characters such
                // as backspace or Enter do not count, so only a printable keystroke can trigger
                // refocus.
                bool printableTyped = false;
                string inputString = Input.inputString;
                for (int i = 0; i < inputString.Length; i++)
                {
                    if (!char.IsControl(inputString[i])) { printableTyped = true; break; }
                }
                float now = Time.unscaledTime;

                for (int i = 0; i < craftFields.Count; i++)
                {
                    var field = craftFields[i];
                    if (field == null || !field.gameObject.activeInHierarchy)
                        continue;
                    TickCaretEnd(field);

                    int id = field.GetInstanceID();
                    if (field.isFocused)
                    {
                        // Refreshed on each focused frame, so the 1.5-second window counts from
                        // the last frame the field still had focus.
                        craftFieldLastFocused[id] = now;
                        // IME is not restored when a craft field loses focus, only when the menu
                        // closes.
                        if (CfgCraftImeOff.Value && Input.imeCompositionMode != IMECompositionMode.Off)
                        {
                            Input.imeCompositionMode = IMECompositionMode.Off;
                            craftImeForcedOff = true;
                        }
                    }
                    else if (printableTyped
                         && CfgCraftRefocus.Value
                         && !GuiInputField.VirtualKeyboardOpen
                         && craftFieldLastFocused.TryGetValue(id, out float lost)
                         && now - lost < 1.5f)
                    {
                        // Example: focus last seen at 10.0 and a letter typed at 10.8 gives 0.8 <
                        // 1.5, so the field is re-activated; stamping the time again lets another
                        // keystroke before 12.3 re-activate it. A letter first typed at 11.6
                        // leaves focus alone.
                        ActivateAndParkCaretAtEnd(field);
                        craftFieldLastFocused[id] = now;
                        Log.LogInfo("[ConsoleFix] фокус поиска меню крафта потерян — восстановлен");
                    }
                }
            }
            catch (Exception e)
            {
                if (!loggedWatchdogError)
                {
                    loggedWatchdogError = true;
                    Log.LogWarning($"[ConsoleFix] ошибка watchdog меню крафта (дальше не повторяется): {e}");
                }
            }
        }

        // ---------- консольная команда ----------

        private void RegisterConsoleCommand()
        {
            new Terminal.ConsoleCommand("consolefix",
                "ConsoleFix: показать состояние или переключить (translit/refocus/ime/chatrefocus/chatslash on|off)",
                args =>
                {
                    // Args[1] is the feature and Args[2] the state; fewer than three entries just
                    // prints the status line.
                    if (args.Args != null && args.Args.Length >= 3)
                    {
                        string feature = args.Args[1].ToLowerInvariant();
                        string state = args.Args[2].ToLowerInvariant();
                        // Accepts on/1/true and off/0/false in any case; anything else prints
                        // usage and changes nothing.
                        bool on = state == "on" || state == "1" || state == "true";
                        bool off = state == "off" || state == "0" || state == "false";
                        if (!on && !off)
                        {
                            args.Context.AddString("Использование: consolefix <translit|refocus|ime|chatrefocus|chatslash|textrefocus|textime|craftrefocus|craftime> <on|off>");
                            return;
                        }

                        // A new Value applies from the next frame or keystroke, because every
                        // handler reads its entry on each call.
                        switch (feature)
                        {
                            case "translit": CfgTranslit.Value = on; break;
                            case "refocus": CfgAutoRefocus.Value = on; break;
                            case "ime": CfgDisableIme.Value = on; break;
                            case "chatrefocus": CfgChatRefocus.Value = on; break;
                            case "chatslash": CfgChatSlash.Value = on; break;
                            case "textrefocus": CfgTextRefocus.Value = on; break;
                            case "textime": CfgTextImeOff.Value = on; break;
                            case "craftrefocus": CfgCraftRefocus.Value = on; break;
                            case "craftime": CfgCraftImeOff.Value = on; break;
                            default:
                                // An unknown feature returns before the status line is printed.
                                args.Context.AddString("Неизвестная функция: " + feature);
                                return;
                        }
                    }

                    // Also printed after a successful change, so the player sees the new values.
                    args.Context.AddString(
                        $"ConsoleFix {PluginVersion}: консоль translit={CfgTranslit.Value}, refocus={CfgAutoRefocus.Value}, ime={CfgDisableIme.Value} | " +
                        $"чат refocus={CfgChatRefocus.Value}, slash={CfgChatSlash.Value} | " +
                        $"таблички/порталы refocus={CfgTextRefocus.Value}, ime={CfgTextImeOff.Value} | " +
                        $"крафт refocus={CfgCraftRefocus.Value}, ime={CfgCraftImeOff.Value}");
                });
        }
    }
}
