// Stand-in for the game's HUD, menus, localization and console (the game can't be had here): they print and remember what they showed.
using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public string m_lastMessage = "";

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // The type, amount and icon are ignored and the text only goes to the process output,
        // whereas the game shows it on screen.
        m_lastMessage = text;
        System.Console.WriteLine("[Message] " + text);
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public static DamageText instance;
    public string m_lastText = "";

    private void Awake() => instance = this;

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false) => m_lastText = text;
}

// The menus only say whether they are open; a driver sets that.
public static class StoreGui { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class Menu { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class TextInput { public static bool s_visible; public static bool IsVisible() => s_visible; }

// Replaces $tokens it knows (the game's English words, English.cs); unknown ones stay as they are.
public partial class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_words[key.TrimStart('$')] = text;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            int end = i + 1;
            if (text[i] == '$')
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string key = text[i] == '$' ? text.Substring(i + 1, end - i - 1) : null;
            if (key != null && m_words.TryGetValue(key, out string word)) { sb.Append(word); i = end - 1; }
            else sb.Append(text[i]);
        }
        return sb.ToString();
    }
}

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same number on every run and machine.
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public class Terminal : MonoBehaviour
{
    public List<string> m_lines = new List<string>();

    public void AddString(string text)
    {
        m_lines.Add(text);
        System.Console.WriteLine(text);
    }
}

// The game's console: runs the console commands registered through Jotunn.
public class Console : Terminal
{
    private static Console s_instance;

    public static Console instance
    {
        get
        {
            if (s_instance == null) s_instance = new GameObject("Console").AddComponent<Console>();
            return s_instance;
        }
    }

    public void Print(string text) => AddString(text);

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] words = (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        // Only commands registered through Jotunn run here and skipAllowedCheck is ignored. The
        // game's console also has its own built-in commands and checks whether cheats are allowed.
        var commands = CommandManager.Instance.CustomCommands;
        if (words[0].Equals("help", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var c in commands) Print(c.Name + " - " + c.Help);
            return;
        }
        ConsoleCommand command = commands.Find(c => c.Name.Equals(words[0], StringComparison.OrdinalIgnoreCase));
        if (command == null)
        {
            if (!silentFail) Print("Unknown command: " + words[0]);
            return;
        }
        string[] args = new string[words.Length - 1];
        Array.Copy(words, 1, args, 0, args.Length);
        try { command.Run(args); }
        catch (Exception e) { Print("Error in " + command.Name + ": " + e.Message); }
    }
}
