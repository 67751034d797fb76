/*
 * Base for xUnit game tests: each test launches the game in its own temporary folder through
 * GameStart.Launch and records every Unity log message, from which Errors picks out the error and
 * exception lines. Dispose unhooks the recorder, resets the frame loop and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BotanyPotsHost;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BotanyPots.Tests
{
    // Starts the game through the host's start, as a player does, in a folder of its own.
    public abstract class GameTest : IDisposable
    {
        protected readonly string Root = Directory.CreateTempSubdirectory("botany-").FullName;
        protected readonly List<string> Log = new List<string>();
        protected GameStart Game;

        protected GameTest()
        {
            Application.logMessageReceived += Record;
        }

        /// <summary>
        /// Entries read "Type: message", for example "Error: ...", which is the prefix that Errors
        /// tests.
        /// </summary>
        void Record(string message, string trace, LogType type) => Log.Add(type + ": " + message);

        protected string ConfigPath => Path.Combine(Root, "BepInEx", "config");

        protected GameStart Launch(params Type[] extraPlugins) => Game = GameStart.Launch(Root, extraPlugins);

        protected Player Player => Player.m_localPlayer;

        // Places a registered piece in the world, as building it with the hammer does.
        protected static GameObject Place(string prefab, Vector3 position)
        {
            var placed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
            FrameLoop.Step(0.02f);
            return placed;
        }

        protected IEnumerable<string> Errors => Log.Where(line => line.StartsWith("Error") || line.StartsWith("Exception"));

        public void Dispose()
        {
            Application.logMessageReceived -= Record;
            FrameLoop.Reset();
            // An IOException while deleting is ignored, so a folder still in use stays behind
            // instead of failing the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
