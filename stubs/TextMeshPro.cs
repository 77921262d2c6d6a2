// Stand-in for TextMeshPro (TMPro) and the game's GUIFramework: the input field the plug-in patches.
// Focus is a flag: ActivateInputField takes it, DeactivateInputField loses it (as a layout switch does in the game).
using System.Runtime.CompilerServices;
using TMPro;

namespace TMPro
{
    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";

        public bool isFocused { get; private set; }

        public int caretPosition { get; set; }

        public int selectionAnchorPosition { get; set; }

        public int selectionFocusPosition { get; set; }

        public void ActivateInputField() => isFocused = true;

        public void DeactivateInputField() => isFocused = false;

        public void MoveTextEnd(bool shift)
        {
            caretPosition = selectionFocusPosition = text.Length;
            if (!shift) selectionAnchorPosition = text.Length;
        }

        // Harmony patches these two: kept out of line so that every call reaches the patched code.
        /// <summary>One key typed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Append(char input) => Insert(input.ToString());

        /// <summary>Text pasted with Ctrl+V.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Append(string input) => Insert(input);

        /// <summary>
        /// Inserts at the caret and leaves a selection in place; TMP_InputField replaces the
        /// selected text instead.
        /// </summary>
        private void Insert(string input)
        {
            int caret = System.Math.Clamp(caretPosition, 0, text.Length);
            text = text.Insert(caret, input);
            caretPosition = selectionAnchorPosition = selectionFocusPosition = caret + input.Length;
        }
    }
}

namespace GUIFramework
{
    public class GuiInputField : TMP_InputField
    {
        public static bool VirtualKeyboardOpen;
    }
}
