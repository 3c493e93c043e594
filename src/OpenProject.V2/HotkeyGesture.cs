/*
 * Parses and prints global hotkeys as text such as "Ctrl+Alt+O". TryParse requires at least one
 * known modifier and a key name as the last part, and ToString writes modifiers in Names order.
 * For example, "alt + ctrl + o" parses and prints back as "Ctrl+Alt+O".
 */
using System.Windows.Input;

namespace OpenProject.V2;

/// <summary>En global hurtigtast, skrevet som «Ctrl+Alt+O».</summary>
public readonly record struct HotkeyGesture(ModifierKeys Modifiers, Key Key) {
  /// <summary>
  /// The order here sets the order in which ToString writes the modifiers.
  /// </summary>
  private static readonly (string Name, ModifierKeys Modifier)[] Names = {
    ("Ctrl", ModifierKeys.Control), ("Alt", ModifierKeys.Alt), ("Shift", ModifierKeys.Shift), ("Win", ModifierKeys.Windows),
  };

  public static bool TryParse(string text, out HotkeyGesture gesture) {
    gesture = default;
    // Null is read as empty; a single part such as "O" yields no modifiers and is rejected below,
    // and an empty part as in "Ctrl++" fails the name lookup.
    string[] parts = (text ?? "").Split('+', StringSplitOptions.TrimEntries);
    ModifierKeys modifiers = ModifierKeys.None;
    foreach (string part in parts[..^1]) {
      int i = Array.FindIndex(Names, n => string.Equals(n.Name, part, StringComparison.OrdinalIgnoreCase));
      if (i < 0) {
        return false;
      }
      modifiers |= Names[i].Modifier;
    }
    if (modifiers == ModifierKeys.None || !Enum.TryParse(parts[^1], true, out Key key) || key == Key.None) {
      return false;
    }
    gesture = new HotkeyGesture(modifiers, key);
    return true;
  }

  public override string ToString() {
    ModifierKeys modifiers = this.Modifiers;
    return string.Concat(Names.Where(n => modifiers.HasFlag(n.Modifier)).Select(n => n.Name + "+")) + this.Key;
  }
}
