// Stand-in for a Xamarin.Forms platform (renderer), which cannot be had here: alerts, prompts and action sheets
// are printed and answered with a line read from Input (by RunCommands when it reads Input).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Headless
{
    public static partial class HeadlessHost
    {
        static readonly Queue<Action<string>> questions = new Queue<Action<string>>();
        static TextReader commandInput; // the reader RunCommands is reading

        // Where answers to alerts, prompts and action sheets are read from.
        public static TextReader Input { get; set; } = Console.In;

        static void OnAlert(AlertArguments a)
        {
            Print($"ALERT \"{a.Title}\" \"{a.Message}\"" + Buttons(a.Accept, a.Cancel));
            if (a.Accept == null || a.Cancel == null)
                BeginInvoke(() => a.SetResult(a.Cancel == null)); // one button: nothing to choose
            else
                Ask(line => a.SetResult(line != null && (Same(line, a.Accept) || Same(line, "y") || Same(line, "yes"))));
        }

        static void OnPrompt(PromptArguments a)
        {
            Print($"PROMPT \"{a.Title}\" \"{a.Message}\"" + Buttons(a.Accept, a.Cancel));
            Ask(line => a.SetResult(line));
        }

        static void OnActionSheet(ActionSheetArguments a)
        {
            var choices = new List<string> { a.Destruction };
            choices.AddRange(a.Buttons ?? new string[0]);
            choices.Add(a.Cancel);
            choices.RemoveAll(c => c == null);
            Print($"ACTIONS \"{a.Title}\"" + Buttons(choices.ToArray()));
            Ask(line => a.SetResult(choices.FirstOrDefault(c => Same(c, line)) ?? a.Cancel));
        }

        static string Buttons(params string[] texts) => string.Concat(texts.Where(t => t != null).Select(t => $" [{t}]"));

        static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        // Queues a question; its answer (null at the end of input) runs on the main thread.
        static void Ask(Action<string> answer)
        {
            TextReader input = Input;
            lock (questions)
            {
                questions.Enqueue(line => BeginInvoke(() => answer(line)));
                if (commandInput == input)
                    return; // RunCommands passes it the next line
            }
            lock (queue)
                readers++;
            Task.Run(() =>
            {
                try
                {
                    lock (input)
                    {
                        string line = input.ReadLine();
                        if (!Answer(line) && line != null)
                            Command(line); // RunCommands took the question's line first: this one is a command
                    }
                }
                finally
                {
                    lock (queue)
                        readers--;
                }
            });
        }

        static bool Answer(string line)
        {
            Action<string> answer;
            lock (questions)
            {
                if (questions.Count == 0)
                    return false;
                answer = questions.Dequeue();
            }
            answer(line);
            return true;
        }
    }
}
