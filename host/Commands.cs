// The typed input of a person playing: each line is one action on the running game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BubbleEngine;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    public static class Commands
    {
        /// <summary>Runs one line; returns the seconds to wait before the next one.</summary>
        public static float Run(string line)
        {
            var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return 0;
            switch (parts[0])
            {
                case "type":
                    if (Visible(Scenes.NameField))
                        Scenes.NameField.text = line.Trim().Substring(4).Trim();
                    break;
                case "click":
                    if (parts.Length > 1 && Scenes.Buttons.TryGetValue(parts[1], out var button) && Visible(button))
                        button.onClick.Invoke();
                    else
                        Console.WriteLine("no visible button: " + line);
                    break;
                case "swipe":
                    Swipe(int.Parse(parts[1]), int.Parse(parts[2]), parts[3]);
                    break;
                case "key":
                    if (parts.Length > 1 && parts[1] == "escape")
                        Input.pressKey(KeyCode.Escape);
                    break;
                case "wait":
                    return float.Parse(parts[1], CultureInfo.InvariantCulture);
                case "show":
                    Console.Write(Show());
                    break;
                default:
                    Console.WriteLine("unknown command: " + line);
                    break;
            }
            return 0;
        }

        /// <summary>Active, and not inside a faded-out canvas group.</summary>
        static bool Visible(Component c)
        {
            if (c == null || !c.gameObject.activeInHierarchy)
                return false;
            for (var t = c.transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.alpha <= 0)
                    return false;
            }
            return true;
        }

        /// <summary>Pointer down on the bubble at row and col, then a quick drag of 100 pixels.</summary>
        public static void Swipe(int row, int col, string direction)
        {
            SingleBubble bubble = null;
            var board = Scenes.BoardStats.gameBoardBubbles;
            for (int i = 0; board != null && i < board.Length; i++)
                if (board[i] != null && Visible(board[i]) && board[i].BubbleData.getRow() == row && board[i].BubbleData.getCol() == col)
                    bubble = board[i];
            if (bubble == null)
            {
                Console.WriteLine("no bubble at " + row + " " + col);
                return;
            }
            var move = direction == "left" ? new Vector3(-100, 0) : direction == "right" ? new Vector3(100, 0)
                : direction == "up" ? new Vector3(0, 100) : new Vector3(0, -100);
            var trigger = bubble.GetComponent<EventTrigger>();
            Input.mousePosition = bubble.transform.position;
            trigger.OnPointerDown(new PointerEventData());
            EngineLoop.step(0.05f);
            Input.mousePosition = bubble.transform.position + move;
            trigger.OnDrag(new PointerEventData());
            trigger.OnPointerUp(new PointerEventData());
        }

        /// <summary>The current screen, every visible label, and the board with row 0 at the bottom.</summary>
        public static string Show()
        {
            var sb = new StringBuilder();
            var screen = ScreenManager.Instance != null ? ScreenManager.Instance.CurrentScreen : null;
            sb.AppendLine("screen: " + (screen != null ? screen.name : EngineLoop.currentScene));
            foreach (var text in EngineLoop.findAll<Text>())
                if (Visible(text)) sb.AppendLine("  " + text.name + ": " + text.text);
            foreach (var text in EngineLoop.findAll<TextMeshProUGUI>())
                if (Visible(text) && text.name != "PowerText") sb.AppendLine("  " + text.name + ": " + text.text);
            foreach (var field in EngineLoop.findAll<InputField>())
                if (Visible(field)) sb.AppendLine("  " + field.name + ": " + field.text);
            var stats = Scenes.BoardStats;
            if (screen != null && screen == ScreenManager.Instance.gameplayScreen && stats.gameBoardBubbles != null)
            {
                var meta = stats.GetBoardMeta();
                for (int row = meta.rows - 1; row >= 0; row--)
                {
                    sb.Append("  " + row + " |");
                    for (int col = 0; col < meta.cols; col++)
                        sb.Append(Cell(stats.gameBoardBubbles[row * meta.cols + col]));
                    sb.AppendLine();
                }
                sb.Append("     ");
                for (int col = 0; col < meta.cols; col++)
                    sb.Append(" " + col + " ");
                sb.AppendLine();
            }
            return sb.ToString();
        }

        static string Cell(SingleBubble bubble)
        {
            if (bubble == null || bubble.BubbleData == null)
                return " . ";
            var data = bubble.BubbleData;
            string letter = data.type.ToString().Substring(0, 1);
            return " " + letter + (data.isPowered() ? data.getPower().ToString() : " ");
        }
    }
}
