/*
 * Does the host's part: loads the mod through its MelonInfo registration, then runs the commands
 * read from standard input (enter, leave, wait SECONDS, press PAGE/BUTTON, quit) on game time.
 */
using System;
using System.Globalization;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        private const float FrameSeconds = 1f / 30f;

        public static void Main(string[] args)
        {
            if (args.Length > 0) MelonEnvironment.GameRootDirectory = args[0];

            MelonInfoAttribute info = typeof(Jerry.JerryMod).Assembly.GetCustomAttribute<MelonInfoAttribute>();
            var mod = (MelonMod)Activator.CreateInstance(info.Type);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.OnInitializeMelon();

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Trim().Split(' ', 2);
                if (words[0] == "enter")
                {
                    Player.Head = new GameObject("Head").transform;
                    if (Page.Root == null) Page.Root = new Page("Root");
                }
                else if (words[0] == "leave") Player.Head = null;
                else if (words[0] == "wait" && words.Length == 2 &&
                         float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                {
                    for (float end = Time.time + seconds; Time.time < end; )
                    {
                        Time.time += FrameSeconds;
                        mod.OnUpdate();
                        mod.OnLateUpdate();
                    }
                }
                else if (words[0] == "press" && words.Length == 2) Press(words[1]);
                else Console.WriteLine("Commands: enter, leave, wait SECONDS, press PAGE/BUTTON, quit");
            }
            mod.OnDeinitializeMelon();
            // The loader writes the preferences file as the game quits
            MelonPreferences.Save();
        }

        private static void Press(string path)
        {
            string[] names = path.Split('/', 2);
            Page page = Page.Root?.Pages.Find(p => p.Name == names[0]);
            if (page == null || names.Length < 2 || !page.Functions.TryGetValue(names[1], out Action action))
                Console.WriteLine("No menu button " + path + ".");
            else
                action();
        }
    }
}
