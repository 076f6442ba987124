// Stand-in for the game and BepInEx's loader: loads the plugin as BepInEx does, then plays the
// scenario on standard input through the stand-in engine, one command a line.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace InfernoMap.Game
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            EngineLoop.HasUgui = !args.Contains("--no-ugui");
            EngineLoop.HasImgui = !args.Contains("--no-imgui");

            // BepInEx loads plugins from the DLLs in its plugins folder; this loader searches only
            // the one assembly named InfernoMap, and creates and loads each attributed plugin type
            // it finds there.
            foreach (Type type in Assembly.Load("InfernoMap").GetTypes())
            {
                if (typeof(BasePlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPluginAttribute>() != null)
                {
                    ((BasePlugin)Activator.CreateInstance(type)).Load();
                }
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#"))
                {
                    continue;
                }

                try
                {
                    Run(words);
                }
                catch (FormatException)
                {
                    Console.Error.WriteLine("Could not read scenario line: " + line);
                }
            }
        }

        /// <summary>
        /// Throws FormatException for a line that is no command, so the scenario goes on past it.
        /// </summary>
        private static void Run(string[] words)
        {
            string arg = words.Length == 2 ? words[1] : null;
            GameObject cameraObject = GameObject.Find("Main Camera");
            switch (words[0])
            {
                case "scene" when arg != null:
                    SceneManager.LoadScene(arg);
                    break;
                case "camera" when arg == "off":
                    if (cameraObject != null)
                    {
                        cameraObject.GetComponent<Camera>().enabled = false;
                    }

                    break;
                case "camera" when words.Length == 5:
                    Vector3 position = new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));
                    float yaw = Number(words[4]);
                    if (cameraObject == null)
                    {
                        // The game's camera goes with each scene load, and the game makes a new one.
                        cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
                        cameraObject.AddComponent<Camera>();
                    }

                    cameraObject.transform.position = position;
                    cameraObject.transform.eulerAngles = new Vector3(0f, yaw, 0f);
                    cameraObject.GetComponent<Camera>().enabled = true;
                    break;
                case "press" when arg != null:
                    PropertyInfo key = typeof(Keyboard).GetProperty(arg + "Key") ?? throw new FormatException();
                    ((KeyControl)key.GetValue(Keyboard.current)).wasPressedThisFrame = true;
                    break;
                case "frames" when arg != null:
                    for (int i = int.Parse(arg, CultureInfo.InvariantCulture); i > 0; i--)
                    {
                        // Every frame advances exactly 1/60 s here, whereas a running game's frame
                        // times vary.
                        EngineLoop.Frame(1f / 60f);
                    }

                    break;
                default:
                    throw new FormatException();
            }
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
