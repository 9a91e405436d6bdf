using System;
using System.Linq;
using System.Text;

namespace roustabout {
    /// <summary>
    /// Console output and prompts; all input is read from standard input, so piped answers work.
    /// </summary>
    public static class SuperConsole {
        public static void Log(string text) {
            Console.WriteLine(text);
        }

        public static void LogAll(string text) {
            Console.Write(text);
            Console.Out.Flush();
        }

        public static void Error(string text) {
            Console.Error.WriteLine(text);
        }

        /// <summary>
        /// Clears the screen only when stdout is a terminal, then writes the text.
        /// </summary>
        public static void Clear(string text) {
            if (!Console.IsOutputRedirected) {
                Console.Clear();
            }
            Console.Write(text);
        }

        public static string Prompt(string label) {
            Console.Write(label);
            return Console.ReadLine()?.Trim() ?? throw new InvalidOperationException("No input for: " + label);
        }

        /// <summary>
        /// Asks again until validate accepts the answer.
        /// </summary>
        public static string Prompt(string label, Func<string, bool> validate) {
            var answer = Prompt(label + ": ");
            while (!validate(answer)) {
                Log($"'{answer}' is not valid");
                answer = Prompt(label + ": ");
            }
            return answer;
        }

        /// <summary>
        /// Reads without echo on a terminal; redirected input is read as a plain line.
        /// </summary>
        public static string SecurePrompt(string label) {
            if (Console.IsInputRedirected) {
                return Prompt(label);
            }
            Console.Write(label);
            var text = new StringBuilder();
            for (var key = Console.ReadKey(true); key.Key != ConsoleKey.Enter; key = Console.ReadKey(true)) {
                if (key.Key == ConsoleKey.Backspace) {
                    if (text.Length > 0) {
                        text.Length--;
                    }
                } else {
                    text.Append(key.KeyChar);
                }
            }
            Console.WriteLine();
            return text.ToString();
        }

        /// <summary>
        /// Prints the options numbered from 1 and returns the text of the chosen one.
        /// </summary>
        public static string Menu(string title, string[] options) {
            if (options.Length == 0) {
                throw new InvalidOperationException("Nothing to choose for: " + title);
            }
            Log(title);
            for (int i = 0; i < options.Length; i++) {
                Log($"{i + 1}) {options[i]}");
            }
            int choice;
            while (!int.TryParse(Prompt("Choose: "), out choice) || choice < 1 || choice > options.Length) {
                Log($"Choose a number from 1 to {options.Length}");
            }
            return options[choice - 1];
        }

        public static bool Confirm(string question) {
            var answer = Prompt(question + " (y/n): ").ToLower();
            return answer == "y" || answer == "yes";
        }
    }
}
