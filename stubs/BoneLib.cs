/*
 * Stand-in for BoneLib, the game's mod library: the player's head, set by the host while a level
 * is loaded, and BoneMenu pages whose buttons the host presses by name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static Transform Head { get; set; }
    }
}

namespace BoneLib.BoneMenu
{
    public class Page
    {
        public Page(string name) { Name = name; }

        // Null until the game's menu is ready
        public static Page Root { get; set; }

        public string Name { get; }
        public List<Page> Pages { get; } = new List<Page>();
        public Dictionary<string, Action> Functions { get; } = new Dictionary<string, Action>();

        public Page CreatePage(string name, Color color, int maxElements, bool createLink)
        {
            var page = new Page(name);
            Pages.Add(page);
            return page;
        }

        public void CreateFunction(string name, Color color, Action action) { Functions[name] = action; }
    }
}
